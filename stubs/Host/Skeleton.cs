// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace CentralizedMessageRouter
{
    internal static class NamespaceMarker { }
}
namespace Torritix.Client.Framework.Common
{
    public enum EPluginExecutionState { }
    public class EventManagerArgs { }
}
namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class DescriptorAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class PluginAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class PluginRequiresAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class PublishedInterfaceAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)] public class PublisherAttribute : Attribute { }
}
namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent { }
}
namespace Torritix.DordeTor
{
    public static class Constants { }
}
namespace Torritix.DordeTor.Client
{
    public class MessageResponse { }
}
namespace Torritix.DordeTor.Client.DomainModel
{
    public class BaseCommand { }
}
namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger { }
    public static class LogManager { }
}
namespace Torritix.DordeTor.Client.MessageRouter
{
    public interface IMessageRouterManager { }
    public static class HandlerUtilities { }
    public static class MessageRouterContainer { }
}
namespace Torritix.DordeTor.Client.MessageRouter.Annotations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class Attribute : System.Attribute { }
}
namespace Torritix.DordeTor.Client.MessageRouter.Handler
{
    public class BaseHandler { }
    public interface IBaseHandler { }
}
namespace Torritix.DordeTor.Client.ServiceRegistry
{
    public interface IPluginResolver { }
}
namespace Torritix.DordeTor.Client.Services
{
    internal static class NamespaceMarker { }
}
namespace Torritix.DordeTor.Iot
{
    internal static class NamespaceMarker { }
}
