using TorviRo.Common.Security;

namespace TorviRo.Common.PrivafenId.Mapping;
