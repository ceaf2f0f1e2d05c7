namespace DarkSun.Core.Frontend;
