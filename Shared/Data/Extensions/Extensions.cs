namespace Shared.Data.Extensions { }
