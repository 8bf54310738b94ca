/*
 * The edition chosen at build time: `-p:Edition=Developer` defines DEVELOPER.
 */
namespace OaPlatform.Desktop;

internal static class BuildEdition
{
#if DEVELOPER
    public static bool IsDeveloper => true;
#else
    public static bool IsDeveloper => false;
#endif
}
