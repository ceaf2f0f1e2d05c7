namespace DarkSun.Core.World.Powers
{
}
