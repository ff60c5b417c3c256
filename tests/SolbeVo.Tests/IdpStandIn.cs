/*
 * Starts one python3 process per device spec, each running stubs/idp_device.py, which is found by
 * walking up from the test binaries. Each process is kept under its spec's ip= value, so a test
 * can stop one device while the rest keep running. A device counts as started only once its first
 * stdout line reads "ready". IdpDiscovery subscribes to SytarexDeviceDiscovery events and
 * registers products. It then lets a test wait until an address attaches or a device detaches,
 * polling every 100 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeVo.Ethernet.IDP;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>
    /// Runs the IDP device stand-in (stubs/idp_device.py), one process per device so that a test
    /// can stop one device, and points IdpDevice.BroadcastAddress at loopback.
    /// </summary>
    public sealed class IdpStandIn : IDisposable
    {
        public const string BROADCAST_ADDRESS = "127.255.255.255";
        private readonly Dictionary<string, Process> _devices = new Dictionary<string, Process>();

        /// <summary>
        /// Starts one device per spec, for example
        /// "ip=127.0.0.11,mac=02:00:00:00:00:11,product=0x3011,name=DEV1,user=admin,password=secret"
        /// (nat_idp=PORT,nat_data=PORT put it behind NAT; every key is in the stand-in's top comment).
        /// </summary>
        public IdpStandIn(params string[] deviceSpecs)
        {
            // BroadcastAddress is static, so this setting applies to every IdpDevice in the
            // process.
            IdpDevice.BroadcastAddress = IPAddress.Parse(BROADCAST_ADDRESS);
            try
            {
                foreach (string spec in deviceSpecs)
                {
                    Start(spec);
                }
            }
            catch
            {
                // A throwing constructor gives the caller nothing to dispose, so devices already
                // started are stopped here before the original exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>Stops the device at this address: it no longer answers anything</summary>
        public void Stop(string address)
        {
            // Throws KeyNotFoundException for an address that was never started or is already
            // stopped; removing the entry first keeps Dispose from stopping it again.
            Process process = _devices[address];
            _devices.Remove(address);
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            process.Dispose();
        }

        public void Dispose()
        {
            // ToList copies the keys, since Stop removes entries that would otherwise still be
            // enumerated.
            foreach (string address in _devices.Keys.ToList())
            {
                Stop(address);
            }
        }

        private void Start(string spec)
        {
            string address = spec.Split(',').First(item => item.StartsWith("ip=")).Substring(3);
            string script = FindScript(AppDomain.CurrentDomain.BaseDirectory);
            StringBuilder errors = new StringBuilder();
            // Both arguments are quoted so a spec with spaces, such as one with an info= text,
            // reaches the script as a single argument.
            Process process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" \"" + spec + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Added before the ready check so that the failure path below and Dispose can find and
            // kill this process.
            _devices.Add(address, process);
            // Stderr is gathered under a lock, since the handler runs off this thread, so a failed
            // start can report what the script printed.
            process.ErrorDataReceived += (sender, e) => { lock (errors) { errors.AppendLine(e.Data); } };
            process.BeginErrorReadLine();
            Task<string> ready = process.StandardOutput.ReadLineAsync();
            // Waits at most 10 seconds; a timeout or a first line other than "ready" stops the
            // process and fails with its stderr text.
            if (!ready.Wait(10000) || ready.Result != "ready")
            {
                Stop(address);
                lock (errors)
                {
                    throw new InvalidOperationException("The IDP stand-in for " + address + " did not start: " + errors);
                }
            }
        }

        /// <summary>
        /// Starts at folder and tries stubs/idp_device.py there and in each parent, so from
        /// /x/bin/Debug it checks /x/bin/Debug/stubs, then /x/bin/stubs, then /x/stubs.
        /// </summary>
        private static string FindScript(string folder)
        {
            for (DirectoryInfo dir = new DirectoryInfo(folder); dir != null; dir = dir.Parent)
            {
                string script = Path.Combine(dir.FullName, "stubs", "idp_device.py");
                if (File.Exists(script))
                {
                    return script;
                }
            }
            throw new FileNotFoundException("stubs/idp_device.py not found above " + folder);
        }
    }

    /// <summary>
    /// Registers products, starts discovery and records what SytarexDeviceDiscovery attaches and
    /// detaches. Dispose clears remote devices, stops discovery, unregisters the same products and
    /// unsubscribes, since the discovery state is static.
    /// </summary>
    public sealed class IdpDiscovery : IDisposable
    {
        private readonly SytarexOnlineDevice[] _products;
        /// <summary>
        /// The event handlers add here and Find searches here, each under a lock on the list, so a
        /// search never overlaps an Add.
        /// </summary>
        private readonly List<SytarexOnlineDevice> _attached = new List<SytarexOnlineDevice>();
        private readonly List<SytarexOnlineDevice> _detached = new List<SytarexOnlineDevice>();

        public IdpDiscovery(params SytarexOnlineDevice[] products)
        {
            _products = products;
            // Subscribed before products are registered and discovery starts, so no attach raised
            // during startup is missed.
            SytarexDeviceDiscovery.DeviceAttached += HandleAttached;
            SytarexDeviceDiscovery.DeviceDetached += HandleDetached;
            foreach (SytarexOnlineDevice product in products)
            {
                SytarexDeviceDiscovery.RegisterDevice(product);
            }
            SytarexDeviceDiscovery.StartDiscovery();
        }

        /// <summary>The attached device whose address is this (IP, or IP:port behind NAT); fails the test when none came in time</summary>
        public SytarexOnlineDevice WaitAttached(string address, int timeoutMs = 15000)
        {
            SytarexOnlineDevice device = null;
            // The lambda stores each match in device as it polls, so the device found by the final
            // check is the one returned.
            Assert.True(WaitUntil(() => (device = Find(_attached, d => d.Address == address)) != null, timeoutMs), "Nothing attached at " + address);
            return device;
        }

        public bool WaitDetached(SytarexOnlineDevice device, int timeoutMs)
        {
            // With timeoutMs 0 this checks once, and checks once more after a 100 ms sleep when
            // the first check took under a millisecond.
            return WaitUntil(() => Find(_detached, d => d == device) != null, timeoutMs);
        }

        /// <summary>Polls the condition until it holds (true) or the time is up (false)</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            // The condition is checked before the clock, so when the deadline passes during a
            // sleep the condition still gets one last check.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Drops remote IDP entries a test registered, before discovery stops and the products
            // are unregistered.
            SytarexDeviceDiscovery.ClearRemoteDevices(CommunicationInterfaces.IDP);
            SytarexDeviceDiscovery.StopDiscovery();
            foreach (SytarexOnlineDevice product in _products)
            {
                SytarexDeviceDiscovery.UnregisterDevice(product);
            }
            SytarexDeviceDiscovery.DeviceAttached -= HandleAttached;
            SytarexDeviceDiscovery.DeviceDetached -= HandleDetached;
        }

        private static SytarexOnlineDevice Find(List<SytarexOnlineDevice> devices, Predicate<SytarexOnlineDevice> match)
        {
            lock (devices)
            {
                return devices.Find(match);
            }
        }

        private void HandleAttached(object sender, SytarexDeviceDiscoveryEventArgs e)
        {
            lock (_attached)
            {
                _attached.Add(e.Device);
            }
        }

        private void HandleDetached(object sender, SytarexDeviceDiscoveryEventArgs e)
        {
            lock (_detached)
            {
                _detached.Add(e.Device);
            }
        }
    }
}
