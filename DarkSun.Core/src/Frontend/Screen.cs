using DarkSun.Core.World.Combat;
namespace DarkSun.Core.Frontend;
