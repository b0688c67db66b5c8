// The example of the page: the farm's page and its browser don't run here, so this program does the
// page's part. It opens the client's main window as the start does, then calls the registered bound
// object's methods by name with the JSON it is given, printing what each returns and what the
// client sent to the page. As the browser does with an object registered as asynchronous, each call
// runs on a thread of its own, not on the window's, one after another.
//   mono out/PageExample.exe <Method> '<json>' [<Method> '<json>' ...]
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormTelteBex;

namespace PageExample
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            using (var window = new MainForm())
            {
                window.Show();
                Application.DoEvents();
                object bound = window.Browser.JavascriptObjectRepository.Bound[MainForm.BoundObjectName];
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    var method = bound.GetType().GetMethod(args[i]);
                    if (method == null)
                    {
                        Console.Error.WriteLine("no bound method {0}", args[i]);
                        return 1;
                    }
                    string json = args[i + 1];
                    Console.WriteLine("{0} -> {1}", args[i], Task.Run(() => method.Invoke(bound, new object[] { json })).GetAwaiter().GetResult());
                }
                string script;
                while (window.Browser.ExecutedScripts.TryDequeue(out script))
                {
                    Console.WriteLine("to the page: {0}", script);
                }
            }
            return 0;
        }
    }
}
