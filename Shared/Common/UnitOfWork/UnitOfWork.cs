namespace Shared.Common.UnitOfWork { }
