using System;
using System.Linq;
using System.Threading;
using DRARONIX;
using DRARONIX.Model;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Util;

// The host's part: a simulated uFR Nano holding an NTAG213 (the uFCoder stand-in in stubs/),
// watched and written through NfcApiUfr. Each argument becomes a record: a URI when it holds
// "://", a text otherwise.
var reader = uFCoder.AttachReader(3510108194, "UN123456");
// The UID is given as seven bytes; readers report it as one uppercase hex string.
var tag = uFCoder.PutTag(reader, new SimTag(DLOGIC_CARD_TYPE.DL_NTAG_213, new byte[] { 0x04, 0xA2, 0x1F, 0x3C, 0x5D, 0x6E, 0x80 }));

var api = new NfcApiUfr();
var readers = api.GetAllReaders();
foreach (NfcDeviceUfr device in readers)
{
    // Trimmed because the serial may carry trailing NUL characters.
    Console.WriteLine($"Reader: {device.ReaderName()} {device.SerialNb.TrimEnd('\0')}");
}

// One auto-reset event serves both waits: the first read and the read after the tag is put back.
var read = new AutoResetEvent(false);
api.OnTagRead += (sender, e) =>
{
    Console.WriteLine($"Tag read on {e.Device.ReaderName()}: UID {e.Tag.UID}, {e.Tag.Tag_Type.ChipName}, locked: {e.Tag.IsLocked}");
    foreach (var record in e.Tag.NdefRecords)
    {
        Console.WriteLine($"  {Plaintext(record)}");
    }
    read.Set();
};
api.OnTagRemoved += (sender, e) => Console.WriteLine($"Tag removed from {e.Device.ReaderName()}");
api.OnErrorWhileTagWriting += (sender, e) => Console.WriteLine($"Error while writing on {e.Device.ReaderName()}");

api.StartMonitoring(readers);
// The wait result is not checked, so the write below runs even if no read came within five
// seconds.
read.WaitOne(TimeSpan.FromSeconds(5));

// Any argument containing "://" becomes a URI record and the rest become text records; with no
// arguments the list is empty.
var records = args.Select(a => a.Contains("://") ? (NdefRecord)new NdefUriRecord { Uri = a } : new NdefTextRecord { Text = a }).ToList();
Console.WriteLine(api.WriteTag(readers[0], new TagUfr { NdefRecords = records }) ? "Written" : "Not written");

// The tag is taken off and put back so the monitor reports a fresh placement; the pause leaves it
// time to see the removal.
uFCoder.RemoveTag(reader);
Thread.Sleep(700);
uFCoder.PutTag(reader, tag);
var readBack = read.WaitOne(TimeSpan.FromSeconds(5));
api.StopMonitoring(readers);
// The exit code is 1 when the written tag was not read back within five seconds.
return readBack ? 0 : 1;

// Any record that is neither URI nor text is shown as MIME.
static string Plaintext(NdefRecord record)
{
    return record is NdefUriRecord ? NdefUtil.GetUrlAsString(record)
        : record is NdefTextRecord ? NdefUtil.GetTextAsString(record)
        : NdefUtil.GetMimeAsString(record);
}
