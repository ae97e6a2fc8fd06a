namespace Shared.DB.Extensions { }
