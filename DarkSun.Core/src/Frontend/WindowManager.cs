using DarkSun.Core.Cinematics;
namespace DarkSun.Core.Frontend;
