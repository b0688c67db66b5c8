using CefSharp.WinForms;
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json.Linq;
using WinFormTelteBex;
using Xunit;

namespace TelteBex.Tests
{
    /// <summary>
    /// The client as its start joins it: the server stand-in on the configured port with a folder
    /// of its own, the main window, and the bound object the page calls.
    /// </summary>
    public class ClientFixture : IDisposable
    {
        public ClientFixture()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Environment.SetEnvironmentVariable("PATH", baseDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            WorkDir = Path.Combine(Path.GetTempPath(), "teltebex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            Server = new FarmServer.FarmServer(new Uri(ConfigurationManager.AppSettings.Get("WebApi")).Port, Path.Combine(WorkDir, "farm"));
            Server.Start();
            Window = new MainForm();
            Bridge = (ClientBridge)Window.Browser.JavascriptObjectRepository.Bound[MainForm.BoundObjectName];
        }

        public string WorkDir { get; private set; }

        public FarmServer.FarmServer Server { get; private set; }

        public MainForm Window { get; private set; }

        public ClientBridge Bridge { get; private set; }

        public ChromiumWebBrowser Browser
        {
            get { return Window.Browser; }
        }

        /// <summary>Calls a method of the bound object by name, as the page does, and parses its JSON answer.</summary>
        public JObject Call(string method, object argument)
        {
            object argumentJson = argument is string ? argument : Newtonsoft.Json.JsonConvert.SerializeObject(argument);
            var answer = (string)typeof(ClientBridge).GetMethod(method).Invoke(Bridge, new[] { argumentJson });
            return JObject.Parse(answer);
        }

        public void Dispose()
        {
            Server.Stop();
            Window.Dispose();
            try
            {
                Directory.Delete(WorkDir, true);
            }
            catch (Exception)
            {
            }
        }
    }

    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }
}
