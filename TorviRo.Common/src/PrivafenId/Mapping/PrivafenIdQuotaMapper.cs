using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId.Mapping;
