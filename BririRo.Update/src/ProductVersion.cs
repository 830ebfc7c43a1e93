/*
 * Holds the product version string, build number and updater value as constants.
 */
namespace BririRo.Update;

public static class ProductVersion
{
    public const string Version = "1.19.0";
    public const long Build = 2900;
    public const int Updater = 1;
}
