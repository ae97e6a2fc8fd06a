namespace Shared.Models.Enums { }
