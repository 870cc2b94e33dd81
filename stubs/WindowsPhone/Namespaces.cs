// Stand-in declarations for the Windows Phone namespaces that the libraries only import. A
// namespace reaches another assembly only through a type in it, so each holds one empty marker.
namespace Microsoft.Devices { internal static class Marker { } }
namespace Microsoft.Phone.Info { internal static class Marker { } }
namespace Microsoft.Phone.Net.NetworkInformation { internal static class Marker { } }
namespace Microsoft.Phone.Shell { internal static class Marker { } }
namespace Microsoft.Phone.Tasks { internal static class Marker { } }
namespace PhoneDirect3DXamlAppComponent { internal static class Marker { } }
namespace Sqlite { internal static class Marker { } }
namespace System.Windows.Media.Animation { internal static class Marker { } }
namespace Windows.ApplicationModel { internal static class Marker { } }
namespace Windows.ApplicationModel.Resources.Core { internal static class Marker { } }
namespace Windows.Graphics.Display { internal static class Marker { } }
namespace Windows.Security.Cryptography { internal static class Marker { } }
namespace Windows.Security.Cryptography.Core { internal static class Marker { } }
namespace Windows.Storage.Search { internal static class Marker { } }
namespace Windows.Storage.Streams { internal static class Marker { } }
namespace Windows.System.Threading { internal static class Marker { } }
namespace Windows.UI.ViewManagement { internal static class Marker { } }
