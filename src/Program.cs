/*
 * Starts a single-instance Windows Forms launcher whose WebView2 assemblies and native loader are
 * embedded resources. Main either passes an update argument to SelfUpdate or takes a named mutex.
 * It then prepares the browser SDK and runs the Launcher form. PrepareBrowserSdk hooks assembly
 * resolution for the two WebView2 assemblies and writes the native loader to a per-user folder
 * named by its SHA-256 hash before loading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

public static class Program
{
    /// <summary>
    /// Holds each WebView2 assembly the resolve hook has loaded, so later resolves return that same
    /// assembly instead of loading the bytes again.
    /// </summary>
    private static readonly Dictionary<string, Assembly> browserAssemblies = new Dictionary<string, Assembly>();
    private static IntPtr loader;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--apply-launcher-update")
        {
            SelfUpdate.Apply(args);
            return;
        }
        bool ownsInstance;
        // The using block encloses Application.Run, so the mutex is held until the launcher
        // closes; a second process gets ownsInstance false.
        using (Mutex singleInstance = new Mutex(true, @"Local\brabeTo-alpha-launcher", out ownsInstance))
        {
            if (!ownsInstance)
            {
                MessageBox.Show("El launcher ya está abierto.", "Instar World");
                return;
            }
            try
            {
                // Runs before OpenLauncher so the resolve hook is registered before any WebView2
                // type is needed.
                PrepareBrowserSdk();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                OpenLauncher();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo iniciar el launcher. " + ex.Message, "Instar World", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }


    private static void PrepareBrowserSdk()
    {
        Assembly executing = Assembly.GetExecutingAssembly();
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            var name = new AssemblyName(e.Name).Name;
            // Returning null leaves every other assembly to normal resolution.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            lock (browserAssemblies)
            {
                Assembly existing;
                if (browserAssemblies.TryGetValue(name, out existing)) return existing;
                using (Stream stream = executing.GetManifestResourceStream(name + ".dll"))
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    Assembly assembly = Assembly.Load(memory.ToArray());
                    browserAssemblies.Add(name, assembly);
                    return assembly;
                }
            }
        };
        byte[] loaderBytes;
        using (Stream stream = executing.GetManifestResourceStream("WebView2Loader.dll"))
        using (MemoryStream memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            loaderBytes = memory.ToArray();
        }
        string hash;
        using (SHA256 sha = SHA256.Create()) { hash = BitConverter.ToString(sha.ComputeHash(loaderBytes)).Replace("-", "").ToLowerInvariant(); }
        // Each distinct embedded loader gets its own folder, named by 64 lowercase hex characters.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeTo", "launcher", "sdk", hash);
        Directory.CreateDirectory(cache); string loaderPath = Path.Combine(cache, "WebView2Loader.dll");
        bool trusted = false;
        // The file is rewritten only when it is missing or its hash differs from the embedded
        // bytes.
        if (File.Exists(loaderPath)) using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(loaderPath)) trusted = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant() == hash;
        if (!trusted) File.WriteAllBytes(loaderPath, loaderBytes);
        loader = LoadLibrary(loaderPath);
        if (loader == IntPtr.Zero) throw new IOException("No se pudo cargar WebView2Loader: " + Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Without inlining, Launcher's WebView2 references are compiled only when this method runs,
    /// which is after the hook exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OpenLauncher()
    { Application.Run(new Launcher()); }
}
