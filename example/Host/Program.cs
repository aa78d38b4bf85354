// The host's part: builds the stand-in agent from host.json, starts the plug-in and reads typed commands until quit.
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.Stubs;

// The config path is the first command-line argument when one is given, else host.json beside the
// executable.
var host = new StandInHost(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host.json"));
var plugin = new IotPlugin(host.Agent);
// The plug-in is started before the loop so that it is already running when the first typed
// command arrives.
plugin.OnStartPlugin();
Console.WriteLine("Started. Commands: desired FILE | c2d FILE | message ID FILE | event NAME | call METHOD [ARGS] | reported | telemetry | wait SECONDS | quit");

string line;
// ReadLine gives null at the end of input, so the loop ends and falls through to the same stop
// calls that quit makes.
while ((line = Console.ReadLine()) != null)
{
    // Splitting with RemoveEmptyEntries means repeated spaces make no empty words, and a blank
    // line gives zero words and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // A missing argument, such as "desired" with no file, throws IndexOutOfRangeException. The
    // catch below prints it and the loop goes on.
    try
    {
        switch (words[0])
        {
            case "desired":
                host.Device.SetDesiredProperties(File.ReadAllText(words[1]));
                break;
            case "c2d":
                host.Device.SendCloudToDeviceMessage(File.ReadAllText(words[1]));
                break;
            case "message":
                host.RemoteActionServer.AddMessage(words[1], File.ReadAllText(words[2]));
                break;
            case "event":
                // The event name serves both as the name raised and as EventName in the arguments,
                // with the host as sender.
                host.Agent.RaiseEvent(words[1], host, new EventManagerArgs(null) { EventName = words[1] });
                break;
            case "call":
                // A null result, from a void method or a plain Task, prints "(done)".
                Console.WriteLine(Call(plugin, words[1], words.Skip(2).ToArray()) ?? "(done)");
                break;
            case "reported":
                Console.WriteLine(host.Device.ReportedProperties);
                break;
            case "telemetry":
                foreach (string message in host.Device.Telemetry)
                    Console.WriteLine(message);
                break;
            case "wait":
                // The seconds are parsed as a double, so "0.5" waits half a second.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                break;
            // Quit stops the plug-in before the remote action server. It then returns, so the stop
            // calls after the loop do not run a second time.
            case "quit":
                plugin.OnStopPlugin();
                host.RemoteActionServer.Stop();
                return;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        // The inner exception is preferred because MethodInfo.Invoke wraps an exception thrown by
        // the plug-in method in a TargetInvocationException.
        Console.WriteLine("Error: " + (ex.InnerException ?? ex).Message);
    }
}
plugin.OnStopPlugin();
host.RemoteActionServer.Stop();

// Calls a public method of the plug-in by name; arguments are converted to the parameter types (enums by name).
static object Call(IotPlugin plugin, string name, string[] values)
{
    // The first public method in GetMethods order is taken whose name matches and whose
    // required-parameter count is at most the number of values, which is at most its total
    // parameter count. For example, M(string a, int b = 3) matches one or two values. With no
    // match, First throws and the loop prints the error.
    MethodInfo method = typeof(IotPlugin).GetMethods().First(m => m.Name == name && m.GetParameters().Count(p => !p.HasDefaultValue) <= values.Length && values.Length <= m.GetParameters().Length);
    ParameterInfo[] parameters = method.GetParameters();
    // Parameters past the given values take their declared defaults. Enums are parsed by name
    // ignoring case, and every other type goes through Convert.ChangeType, so "true" becomes a
    // bool.
    object[] arguments = parameters.Select((p, i) => i >= values.Length ? p.DefaultValue
        : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, values[i], true)
        : Convert.ChangeType(values[i], p.ParameterType)).ToArray();
    object result = method.Invoke(plugin, arguments);
    if (result is Task task)
    {
        // This blocks until the task ends, and a faulted task rethrows its own exception here
        // rather than an AggregateException.
        task.GetAwaiter().GetResult();
        // Result is read by reflection only when the declared return type is generic, as with
        // Task<T>. A plain Task leaves null.
        result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
    }
    // Any enumerable except a string is printed as its items joined by commas, so a List<string>
    // of "a" and "b" prints "a, b".
    return result is System.Collections.IEnumerable list and not string ? string.Join(", ", list.Cast<object>()) : result;
}
