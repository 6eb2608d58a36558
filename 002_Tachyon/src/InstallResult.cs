/*
 * Four install outcomes; Nothing is zero, so it is the default value.
 */
namespace Tachyon
{
    public enum InstallResult { Nothing, Added, Updated, Failed }
}
