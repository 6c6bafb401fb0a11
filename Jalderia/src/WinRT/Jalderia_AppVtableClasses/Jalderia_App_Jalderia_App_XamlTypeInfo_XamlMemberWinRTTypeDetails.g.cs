#pragma warning disable
namespace WinRT.Jalderia_AppVtableClasses
{
    internal sealed class Jalderia_App_Jalderia_App_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                }
            };
        }
    }
}
