/*
 * Device categories; Unknown is the default, and as a custom type it defers to the model.
 */
namespace LevitonDecoraDriver.Models
{
    public enum LevitonDeviceType
    {
        Unknown,
        Switch,
        Dimmer,
        Outlet,
        Fan
    }
}
