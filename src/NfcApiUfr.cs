/*
 * Wraps a native reader library behind INfcApi. It lists attached readers, opens the chosen ones
 * and polls them on a background worker, raising events when a card is read or removed. Write and
 * emulation requests go to a UfrUtil helper. GetAllReaders and GetReaders only probe, closing what
 * they open; StartMonitoring later opens the returned devices by their stored list index or, for
 * the Nano Online type, by the static serial port that GetReaders recorded. StartMonitoring stores
 * the device list and sets isPolling, which the worker loop checks each pass, and StopMonitoring
 * clears it and closes the handles. Write methods report NfcWritingException as an error event
 * plus a false return.
 */
using TALNOLIO_SDK_Common;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using DRARONIX.Model;
using DRARONIX.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using de.talnolio.SDK.Exceptions;
using NLog;

#nullable enable

namespace DRARONIX
{
    public sealed class NfcApiUfr : INfcApi, IDisposable
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serial port name on which GetReaders opened a Nano Online reader. It is static, so it is
        /// shared by every instance and read by StartMonitoring. Null or empty makes
        /// StartMonitoring open that device by list index instead.
        /// </summary>
        public static string? ufrNanoOnlinePort;

        /// <summary>
        /// Helper that performs the per-device removal checks, tag reads, writes and emulation.
        /// </summary>
        private readonly UfrUtil ufrUtil;
        /// <summary>
        /// Loop flag for Monitoring. It is set true just before the worker starts and cleared by
        /// StopMonitoring, and the loop notices only after finishing its current pass and sleep.
        /// </summary>
        private bool isPolling;
        /// <summary>
        /// Runs Monitoring off the caller's thread. Cancellation is enabled, but the loop exits on
        /// isPolling, not on CancellationPending.
        /// </summary>
        private readonly BackgroundWorker monitoring;
        /// <summary>
        /// Devices being polled, assigned by StartMonitoring only after every one of them opened.
        /// </summary>
        private List<NfcDevice> nfcDevices;

        /// <summary>
        /// Milliseconds slept between full passes over all devices. Each device is therefore polled
        /// about every 300 ms plus the time its reads take.
        /// </summary>
        private readonly int pollingDelay = 300;

        public event INfcApi.OnErrorWhileTagReadingHandler? OnErrorWhileTagReading;
        public event INfcApi.OnErrorWhileTagWritingHandler? OnErrorWhileTagWriting;
        public event INfcApi.OnTagReadHandler? OnTagRead;
        public event INfcApi.OnTagRemovedHandler? OnTagRemoved;

        public NfcApiUfr()
        {
            ufrUtil = new UfrUtil();
            monitoring = new BackgroundWorker();
            monitoring.WorkerSupportsCancellation = true;
            // With DoWork wired here, RunWorkerAsync in StartMonitoring runs monitoring_DoWork on
            // a thread-pool thread.
            monitoring.DoWork += monitoring_DoWork;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds one device per listed reader whose type code matches one of four known codes, and
        /// skips the rest. Each reader is opened by index for a handle, then its 8-byte serial
        /// description and its type are read by index. The returned devices carry index and handle.
        /// </summary>
        public List<NfcDevice> GetAllReaders()
        {
            var devices = new List<NfcDevice>();

            unsafe
            {
                // Refreshes the library's reader list; a failed refresh counts as zero readers, so
                // the loop does nothing.
                var numberInTheList = GetReaderCount();
                for (var i = 0; i < numberInTheList; i++)
                {
                    var wasOpened = false;

                    // A non-OK status does not stop this pass: serial and type are still queried
                    // by index, and hnd is stored as returned.
                    var status = uFCoder.ReaderList_OpenByIndex(i, out var hnd);
                    if (status == DL_STATUS.UFR_OK)
                    {
                        wasOpened = true;
                    }

                    // Eight zero bytes receive the serial description. UTF8 decoding keeps any
                    // unused zero bytes as NUL characters inside SerialNb.
                    var serialDescription = Enumerable.Repeat<byte>(0, 8).ToArray();
                    status = uFCoder.ReaderList_GetSerialDescriptionByIndex(i, serialDescription);

                    // The type code picks one of the branches below. With an unknown code no
                    // device is added, but the close step still runs.
                    status = uFCoder.ReaderList_GetTypeByIndex(i, out var type);

                    if (type == 3510304802)
                    {
                        var ufrDevice = new NfcDeviceUfr("D-Logic uFR Classic", ReaderType.DLogicUfrClassic)
                        {
                            index = i,
                            SerialNb = $"SN: {Encoding.UTF8.GetString(serialDescription)}",
                            hnd = hnd
                        };
                        devices.Add(ufrDevice);
                        LOG.Debug($"Added uFR Classic reader to device list");
                    }
                    else if (type == 3510108194)
                    {
                        var ufrDevice = new NfcDeviceUfr("D-Logic uFR Nano", ReaderType.DLogicUfrNano)
                        {
                            index = i,
                            SerialNb = $"SN: {Encoding.UTF8.GetString(serialDescription)}",
                            hnd = hnd
                        };
                        devices.Add(ufrDevice);
                        LOG.Debug($"Added uFR Nano reader to device list");
                    }
                    else if (type == 3510174242)
                    {
                        var ufrDevice = new NfcDeviceUfr("D-Logic uFR Nano Online", ReaderType.DLogicUfrNanoOnline)
                        {
                            index = i,
                            SerialNb = $"SN: {Encoding.UTF8.GetString(serialDescription)}",
                            hnd = hnd
                        };
                        devices.Add(ufrDevice);
                        LOG.Debug($"Added uFR Nano Online reader to device list");
                    }
                    else if (type == 3527082018)
                    {
                        var ufrDevice = new NfcDeviceUfr("D-Logic uFR XL", ReaderType.DLogicUfrXl)
                        {
                            index = i,
                            SerialNb = $"SN: {Encoding.UTF8.GetString(serialDescription)}",
                            hnd = hnd
                        };
                        devices.Add(ufrDevice);
                        LOG.Debug($"Added uFR XL reader to device list");
                    }

                    // Only a reader this pass opened is closed. One that reported "already opened",
                    // such as a monitored reader, stays open.
                    if (wasOpened)
                    {
                        LOG.Debug("Close Reader after Opening");
                        uFCoder.ReaderClose(hnd);
                    }
                }
            }
            return devices;
        }
        /// <summary>
        /// Probes with the single-reader open call rather than the indexed list. The first probe
        /// adds at most one Nano or Nano Online device. With nanoOnline set, serial ports are then
        /// tried in reverse order until one opens; that port's name is stored in ufrNanoOnlinePort,
        /// and its reader type may add another device.
        /// </summary>
        public List<NfcDevice> GetReaders(bool nanoOnline)
        {
            LOG.Debug("Loading available D-Logic-Readers");
            // Filled through a pointer by addDeviceToReaderList. It is a local, so taking its
            // address needs no pinning.
            uint readerType;

            var devices = new List<NfcDevice>();

            LOG.Trace("uFCoder open D-Logic devices");
            var status = uFCoder.ReaderOpen();

            unsafe
            {
                if (status == DL_STATUS.UFR_OK)
                {
                    LOG.Debug("Open Reader successful");
                    // addDeviceToReaderList closes the reader itself before it returns.
                    devices = addDeviceToReaderList(devices, &readerType);
                }
            }
            if (nanoOnline)
            {
                var ports = SerialPort.GetPortNames();
                Array.Reverse(ports); //Small optimization, uFR nanoOnline is usually on the higher port
                LOG.Debug("ports counts", ports.Length);
                foreach (var port in ports)
                {
                    LOG.Debug("Try Port ", port);
                    DL_STATUS isReader = DL_STATUS.UNKNOWN_ERROR;

                    // The open runs on a pool task so that a port which does not answer can be
                    // given up after 5 seconds. A timed-out task is not cancelled. isReader is
                    // written by the lambda and read only after Wait returns true.
                    var tTask = Task.Run(() => isReader = uFCoder.ReaderOpenEx(2, port, 0, "UNIT_OPEN_RESET_DISABLE"));

                    // True only when the open finished within the timeout; the returned status
                    // then decides whether this port holds the reader.
                    if (tTask.Wait(TimeSpan.FromSeconds(5)))
                    { 
                        LOG.Debug("Found port of Ufr Nano Online");
                        if (isReader == DL_STATUS.UFR_OK)
                        {
                            LOG.Debug("Found port of Ufr Nano Online - status is ok");
                            ufrNanoOnlinePort = port;
                            unsafe
                            {
                                devices = addDeviceToReaderList(devices, &readerType);
                            }
                            // Stops at the first port that opens, so at most one port is recorded
                            // per call. If no port opens, ufrNanoOnlinePort keeps any value from
                            // an earlier call.
                            break;
                        }
                        else
                        {
                            LOG.Debug("Found something but not the correct device");
                        }
                    }
                    else
                    {
                        LOG.Debug("Wrong port");
                    }
                }
            }
            // This final close runs whether or not either probe opened a reader.
            uFCoder.ReaderClose();
            return devices;
        }

        /// <summary>
        /// Reads the type of the currently open reader through the pointer and appends a plain
        /// NfcDevice for the two Nano codes only. Any other code is logged at trace level and adds
        /// nothing. The reader is closed on both the success and the failure path, and the same
        /// list instance is returned.
        /// </summary>
        private unsafe List<NfcDevice> addDeviceToReaderList(List<NfcDevice> devices, uint* type)
        {
            DL_STATUS status;

            status = uFCoder.GetReaderType(type);

            if (status == DL_STATUS.UFR_OK)
            {
                LOG.Trace("Reader Open successfully - which reader is connected?");
                if (*type == 3510108194)
                {
                    var device = new NfcDevice("D-Logic uFR Nano", ReaderType.DLogicUfrNano);
                    devices.Add(device);
                    LOG.Debug($"Added uFR Nano reader to device list");
                }
                else if (*type == 3510174242)
                {
                    var device = new NfcDevice("D-Logic uFR Nano Online", ReaderType.DLogicUfrNanoOnline);
                    devices.Add(device);
                    LOG.Debug($"Added uFR Nano Online reader to device list");
                }
                else
                {
                    LOG.Trace("D-Logic reader type incompatible with emulator or unknown. Type: {}", *type);
                }
            }
            else
            {
                LOG.Error("Error while open readers. Status: " + status.ToString());
            }

            LOG.Debug("Close Reader after Opening");
            uFCoder.ReaderClose();

            return devices;
        }

        /// <summary>
        /// Converts the unsigned count to int; a failed status reads as zero readers.
        /// </summary>
        private int GetReaderCount()
        {
            var status = uFCoder.ReaderList_UpdateAndGetCount(out var count);

            if (status != DL_STATUS.UFR_OK)
            {
                return 0;
            }
            return (int)count;
        }

        /// <summary>
        /// Every device must be an NfcDeviceUfr; the foreach cast throws for any other NfcDevice.
        /// Devices are opened in list order, and the first one that fails to open closes those
        /// opened before it and throws NfcDeviceException before polling starts.
        /// </summary>
        public bool StartMonitoring(List<NfcDevice> devices)
        { 
            LOG.Trace("Start Monitoring");

            // Open Device
            foreach (NfcDeviceUfr device in devices)
            {
                DL_STATUS status;
                // The recorded serial port is used only for a Nano Online device, and only when
                // GetReaders stored a port. That branch leaves device.hnd as it was, so the handle
                // closed later is whatever the device already held.
                if (device.ReaderName() == ReaderType.DLogicUfrNanoOnline.Fullname && 
                    ufrNanoOnlinePort != null && ufrNanoOnlinePort != "")
                {
                    LOG.Debug("Selected device is uFR Nano Online");
                    status = uFCoder.ReaderOpenEx(2, ufrNanoOnlinePort, 0, "UNIT_OPEN_RESET_DISABLE");
                }
                else
                {
                    LOG.Debug("Open Reader to start monitoring");
                    unsafe
                    {
                        status = uFCoder.ReaderList_OpenByIndex(device.index, out var hnd);
                        device.hnd = hnd;
                    }
                }

                if (status != DL_STATUS.UFR_OK)
                {
                    // TakeWhile compares by reference and yields the devices before the failing
                    // one. For example, if the third of three fails, only the first two are
                    // closed.
                    foreach (NfcDeviceUfr opened in devices.TakeWhile(d => d != device))
                        uFCoder.ReaderClose(opened.hnd);
                    throw new NfcDeviceException("Cannot open the selected reader");
                }
                device.Opened=true;
            }

            // Assigned only after every open succeeded, so the worker never sees a partly opened
            // list.
            nfcDevices = devices;

            // Start polling
            isPolling = true;
            // Calling this while the worker is still busy from an earlier run throws
            // InvalidOperationException.
            monitoring.RunWorkerAsync(devices);
            return true;
        }

        /// <summary>
        /// Clearing isPolling lets the loop leave after its current pass and sleep. The handles are
        /// closed right away, without waiting for the worker to finish. The cast throws for any
        /// device that is not an NfcDeviceUfr.
        /// </summary>
        public bool StopMonitoring(List<NfcDevice> devices)
        { 
            LOG.Trace("Stop Monitoring");

            isPolling = false;
            if (monitoring.IsBusy)
                monitoring.CancelAsync();
            // Close Device
            foreach (var device in devices)
            {
                uFCoder.ReaderClose(((NfcDeviceUfr)device).hnd);
            }
            return true;
        }

        /// <summary>
        /// Runs on the worker thread. The sender is the worker itself, which is what the
        /// null-forgiving operator relies on.
        /// </summary>
        private void monitoring_DoWork(object? sender, DoWorkEventArgs e)
        {
            LOG.Debug("Starting Monitoring");
            var worker = sender as BackgroundWorker;
            Monitoring(worker!);
        }
        /// <summary>
        /// Each pass checks every device for removal first, then reads it. A tag flagged
        /// AlreadyRead raises no event. Events are raised on the worker thread, so handlers must
        /// marshal to any UI thread themselves.
        /// </summary>
        private void Monitoring(BackgroundWorker bw)
        {
            while (isPolling)
            {
                foreach (NfcDevice device in nfcDevices)
                {
                    if (ufrUtil.CheckIfCardRemoved((NfcDeviceUfr)device))
                    {
                        // The tag argument is null here, even though the parameter is
                        // non-nullable.
                        OnTagRemoved?.Invoke(this, new INfcApi.NfcApiEventArgs(device, null!));
                    }
                    var tag = ufrUtil.ReadTag((NfcDeviceUfr)device);
                    if (tag != null && !tag.AlreadyRead)
                    {
                        LOG.Info("Reading new ufr tag");
                        OnTagRead?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                    }
                }
                Thread.Sleep(pollingDelay);
            }
        }

        /// <summary>
        /// Write tag.
        /// </summary>
        /// <param name="tag">contains all data that should be written</param>
        /// <param name="writeLockTag">lock tag with locking bits (not readOnly)</param>
        /// <param name="overrideTag">if tag already contains data silently override them with new data</param>
        public bool WriteTag(NfcDevice device
                            , Tag tag
                            , bool writeLockTag = false
                            , bool overrideTag = true
                            , bool writePayload = true
                            , bool writeCC = false
                            , bool writeConfiguration = false
                            , bool authWrite = false)
        {
            try
            {
                // Only NfcWritingException becomes an error event and a false return. Other
                // exceptions propagate to the caller, including the InvalidCastException raised
                // when device or tag is not the uFR subtype.
                ufrUtil.WriteTag((NfcDeviceUfr)device, (TagUfr)tag, writeLockTag, overrideTag);
            }
            catch (NfcWritingException e)
            {
                LOG.Error("Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }


        public bool WriteDnaTag(NfcDevice device, Tag tag, string currentMasterKey, string newMasterKey, string sdmMetaKey, string sdmFileKey)
        {
            try
            {
                // The four key strings are passed on unchanged, with the same error handling as
                // WriteTag.
                ufrUtil.WriteDnaTag(
                    (NfcDeviceUfr)device,
                    (TagUfr)tag,
                    currentMasterKey,
                    newMasterKey,
                    sdmMetaKey,
                    sdmFileKey
                );
            }
            catch (NfcWritingException e)
            {
                LOG.Error("Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Start uFR tag emulation
        /// </summary>
        /// <param name="tag">contains all data that should be emulated</param>
        public bool TagEmulator(NfcDevice device, TagUfr tag)
        {
            try
            {
                // Unlike the other methods, the device is passed on without a cast to
                // NfcDeviceUfr.
                ufrUtil.TagEmulator(device, tag);
            }
            catch (NfcWritingException e)
            {
                LOG.Error("Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }

        public bool StopTagEmulator(NfcDevice device, TagUfr tag)
        {
            try
            {
                // Stops emulation without naming a device; device and tag are used only for the
                // error event.
                ufrUtil.StopTagEmulator();
            }
            catch (NfcWritingException e)
            {
                LOG.Error("Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes WiFi tag
        /// </summary>
        public bool WriteWifiTag(NfcDevice device, TagUfr tag)
        {
            try
            {
                // The tag is not passed to the writer; it appears only in the error event.
                ufrUtil.WriteWiFiTag((NfcDeviceUfr)device);
            }
            catch (NfcWritingException e)
            {
                LOG.Error("WiFi Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }
    }
}
