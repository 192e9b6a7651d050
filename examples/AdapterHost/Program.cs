using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EvtalorWin32Adapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Devices.Enumeration;

// Does the front end's part: calls one Adapter method with a task string and prints the result as
// JSON, or the exception's message. Methods that take other arguments than a task get them as a
// JSON array; a device argument is given by its Windows device id.
// Usage: AdapterHost.exe GetDeviceInformation '{"productId":2593,"vendorId":3832,"evtalorHomeFolder":"Evtalor"}'
class Program
{
    static async Task<object> Call(string method, string task)
    {
        var adapter = new Adapter();
        var info = typeof(Adapter).GetMethod(method) ?? throw new ArgumentException("No adapter method " + method);
        var parameters = info.GetParameters();
        object[] args;
        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object))
            args = new object[] { task };
        else
        {
            var values = JArray.Parse(task);
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.PortableStorageDevice);
            args = parameters.Select((p, i) => p.ParameterType == typeof(DeviceInformation)
                ? devices.First(d => d.Id == (string)values[i])
                : values[i].ToObject(p.ParameterType)).ToArray();
        }
        var result = info.Invoke(adapter, args);
        return result is Task<object> pending ? await pending : result;
    }

    // Exits at once: Mono would otherwise wait at shutdown on the pool thread of the log's queued writes.
    static void Main(string[] args) => Environment.Exit(Run(args));

    static int Run(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: AdapterHost.exe <Adapter method> <task>");
            return 2;
        }
        try
        {
            Console.WriteLine(JsonConvert.SerializeObject(Call(args[0], args[1]).GetAwaiter().GetResult(), Formatting.Indented));
            return 0;
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
