namespace Data.Context { }
