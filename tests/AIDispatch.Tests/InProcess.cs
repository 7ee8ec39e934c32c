using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AIDispatch.Tests
{
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public class InProcessCollection
    {
    }

    /// <summary>
    /// Base of the tests that call the plugin's classes in this process: each test starts from the
    /// built-in settings and an empty chain and context state, in a folder of its own.
    /// </summary>
    [Collection("InProcess")]
    public abstract class InProcess : IDisposable
    {
        private readonly string _previousFolder = Environment.CurrentDirectory;
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _printed = new StringWriter();

        protected InProcess()
        {
            Folder = Path.Combine(Path.GetTempPath(), "aidispatch-unit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "plugins", "LSPDFR"));
            Environment.CurrentDirectory = Folder;
            foreach (Type type in new[] { typeof(Settings), typeof(DispatchContext), typeof(DispatchChainState), typeof(PursuitLocationAudio), typeof(DispatchRadioUi), typeof(DispatchActions), typeof(NativeKey) })
            {
                if (type.TypeInitializer != null) type.TypeInitializer.Invoke(null, null);
            }
            TrafficStopAudio.ClearPendingFollowup();
            Logger.Init(Folder);
            DispatchChainAudio.Load(Path.Combine("plugins", "LSPDFR", "AIDispatch.ini"));
            Console.SetOut(TextWriter.Synchronized(_printed));
        }

        protected string Folder { get; private set; }

        /// <summary>What the stand-ins printed in this process since the test began.</summary>
        protected string Printed
        {
            get { return _printed.ToString(); }
        }

        /// <summary>Writes the INI (and any side files first) and loads it as the plugin does.</summary>
        protected void LoadIni(string ini)
        {
            string path = Path.Combine("plugins", "LSPDFR", "AIDispatch.ini");
            File.WriteAllText(path, ini);
            Settings.Load(path);
        }

        protected static object CallPrivate(Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        protected static T Field<T>(object instance, string name)
        {
            return (T)instance.GetType().GetField(name).GetValue(instance);
        }

        internal static DispatchCommand Command(string intent, string heard, double confidence = 0.9)
        {
            return new DispatchCommand { Intent = intent, HeardText = heard, Confidence = confidence };
        }

        public void Dispose()
        {
            Console.SetOut(_previousOut);
            Environment.CurrentDirectory = _previousFolder;
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
