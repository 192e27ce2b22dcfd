// Stand-in declaration of the licence provider's module operations (an outside licensing
// component): only the type the framework names.
namespace LicenseProviderInterop
{
    public enum enumModuleOperations
    {
    }
}
