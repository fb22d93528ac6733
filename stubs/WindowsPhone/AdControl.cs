// Stand-in for the Microsoft Advertising SDK's AdControl: the ad service can't be had here, so it shows no ad,
// only its place on the page.
using System.Windows.Controls;

namespace Microsoft.Advertising.Mobile.UI
{
    /// <summary>
    /// The SDK's AdControl has members such as ApplicationId and AdUnitId; this one has none.
    /// </summary>
    public class AdControl : Control
    {
    }
}
