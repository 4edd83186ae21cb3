using System;
using System.Collections.Generic;
using NdefLibrary.Ndef;
using de.talnolio.SDK.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using TALNOLIO_SDK_Common.Util;
using DRARONIX.Model;
using NLog;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace DRARONIX.Util {
	/// <summary>
	/// Util Klasse für die Funktionen der uFR-Kartenleser
	/// </summary>
	public partial class UfrUtil {
		private static readonly Logger LOG = NLog.LogManager.GetCurrentClassLogger ();


		/// <summary>
		/// mirrorstring uid for ndefrecords
		/// </summary>
		private const string uidMirror = "00000000000000";
		/// <summary>
		/// mirrorstring cnt for ndefrecords
		/// </summary>
		private const string cntMirror = "000000";
		/// <summary>
		/// mirrorstring uidxcnt for ndefrecords
		/// </summary>
		private const string uidxcntMirror = "00000000000000x000000";
		private const uint MirroringCorrectValue = 1;

		/// <summary>
		/// mirrorstring tt for ndefrecords
		/// </summary>
		private const string tt = "00000000";
		/// <summary>
		/// default master key for setup
		/// </summary>
		private const string defaultMasterKey = "00000000000000000000000000000000";

		/// <summary>
		/// Liest den ChipTypen des Tags aus und übersetzt ihn auf den SDK-Enum
		/// </summary>
		/// <returns>Tagtype</returns>
		/// <param name="device">NfcDeviceUfr</param>
		internal unsafe TagType GetTagType (NfcDeviceUfr device)
		{
			byte cardTypeByte = 0;
			DL_STATUS status = uFCoder.GetDlogicCardType (device.hnd, &cardTypeByte);
			switch (status) {

			// UFR_NO_CARD falls through to the same handling as UFR_OK. The card type byte then
			// decides whether a tag is present.
			case DL_STATUS.UFR_OK:
			case DL_STATUS.UFR_NO_CARD:
				// With no card, LastUid is cleared so the next tag counts as new. The break leads
				// to returning null.
				if (cardTypeByte == (byte)DLOGIC_CARD_TYPE.DL_NO_CARD) {
					device.LastUid = null;
					break;
				}
				switch ((DLOGIC_CARD_TYPE)cardTypeByte) {
				case DLOGIC_CARD_TYPE.DL_NTAG_203:
					return TagType.NTag203;

				case DLOGIC_CARD_TYPE.DL_NTAG_213:
					return TagType.NTag213;

				case DLOGIC_CARD_TYPE.DL_NTAG_215:
					return TagType.NTag215;

				case DLOGIC_CARD_TYPE.DL_NTAG_216:
					return TagType.NTag216;

				case DLOGIC_CARD_TYPE.DL_NTAG_413:
					return TagType.NTag413;

				case DLOGIC_CARD_TYPE.DL_NTAG_424:
					return TagType.NTag424;

				case DLOGIC_CARD_TYPE.NFC_T2T_GENERIC:
					return TagType.NTag213TT;

				case DLOGIC_CARD_TYPE.DL_NT3H_1101:
					return TagType.TagNT3H;

				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT:
					return TagType.Ultralight;

				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_C:
					return TagType.UltralightC;

				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_11:
					return TagType.UltralightEV1;

				case DLOGIC_CARD_TYPE.DL_MIFARE_DESFIRE:
					return TagType.Desfire;

				default:
					return TagType.Unknown;

				}
			// Any other reader status yields null, and ReadTag then returns null too.
			default:
				LOG.Error ("status while reading cardtype not ok");
				return null;
			}


			return null;
		}

		/// <summary>
		/// Liest die UID des Tags aus.
		/// </summary>
		/// <returns>Tag-UID als String</returns>
		/// <param name="device">NfcDeviceUfr</param>
		internal unsafe string GetCardUID (NfcDeviceUfr device)
		{
			byte uidLength = 0;
			byte uidType = 0;
			// The buffer is always 7 bytes and uidLength is not used, so the result is always 14
			// hex characters. A shorter UID is padded with trailing "00".
			byte[] uidHex = new byte[7];

			DL_STATUS status;
			fixed (byte* uidPtr = uidHex) {
				status = uFCoder.GetCardIdEx (device.hnd, &uidType, uidPtr, &uidLength);
			}
			switch (status) {
			case DL_STATUS.UFR_OK:
				// Example: bytes 04 A2 1F ... become "04A21F..." with the dashes removed.
				return BitConverter.ToString (uidHex).Replace ("-", "");

			default:
				// On failure the all-zero mirror string is returned. ReadTag treats this value as
				// "no UID".
				return uidMirror;
			}
		}

		/// <summary>
		/// Liest die Records auf dem Tag aus.
		/// </summary>
		/// <returns>TagRecord[]</returns>
		/// <param name="device">NfcDeviceUfr</param>
		internal unsafe List<NdefRecord> GetRecords (NfcDeviceUfr device)
		{
			LOG.Trace ("Get all Records begins");
			List<NdefRecord> tagRecords = new List<NdefRecord> ();
			byte[] lastTagRecordType = new byte[256];
			byte[] lastTagRecordID = new byte[256];
			byte[] lastTagRecordPayload = new byte[1000];//allocate memmory to get the payload (when writing 1000 worked good)

			byte idLength, typeLength, tnf;
			uint last_len;
			// The count is truncated to a byte. Record indices are 1-based, so the loop runs from
			// 1 to the count inclusive.
			byte no_of_tag_records = (byte)GetRecordCount (device);

			for (byte rec = 0x01; rec <= no_of_tag_records; rec++) {

				DL_STATUS status;
				Array.Clear (lastTagRecordType, 0, lastTagRecordType.Length);
				fixed (byte* typePtr = lastTagRecordType, idPtr = lastTagRecordID, payloadPtr = lastTagRecordPayload) {
					status = uFCoder.read_ndef_record (device.hnd, (byte)CARD_STANDARD.ISO14443_3, rec,
						&tnf, typePtr, &typeLength, idPtr, &idLength,
						payloadPtr, &last_len);
				}


				// Reading stops at the first failing record and returns the records collected so
				// far.
				if (status != DL_STATUS.UFR_OK) {
					LOG.Error ("status while reading records not ok");
					return tagRecords;
				}

				NdefRecord.TypeNameFormatType tnfid = (NdefRecord.TypeNameFormatType)tnf;


				/*
				 * NFC FORUM - well known types
				 */
				if (tnfid == NdefRecord.TypeNameFormatType.NfcRtd) {

					//RecordType is UriRecord --> Uri Record = 0x55 U
					if (lastTagRecordType [0] == 0x55) {
						NdefUriRecord record = new NdefUriRecord ();
						record.Payload = lastTagRecordPayload.Take ((int)last_len).ToArray ();
						record.Id = lastTagRecordID.Take (idLength).ToArray ();
						tagRecords.Add (record);
						continue;
					}//RecordType is TextRecord -->Text Record = 0x54 T

					else if (lastTagRecordType [0] == 0x54) {
						NdefTextRecord record = new NdefTextRecord ();


						record.Text = Encoding.UTF8.GetString (lastTagRecordPayload, 0, (int)last_len);
						record.Id = lastTagRecordID.Take (idLength).ToArray ();

						// Characters other than tab, CR, LF and printable ASCII are stripped
						// before NdefUtil converts the text.
						record.Text = Regex.Replace (record.Text, @"[^\t\r\n -~]", "");
						record.Text = NdefUtil.GetPlaintextAsString (record);

						tagRecords.Add (record);
						continue;
					}
				}
				/*
				 * MIME MEDIA RECORD TYPES
				 */
				if (tnfid == NdefRecord.TypeNameFormatType.Mime) {

					// The whole 256-byte type buffer is decoded, trailing zeros included. Contains
					// still matches because the MIME string sits at the start.
					if (Encoding.UTF8.GetString (lastTagRecordType).Contains ("text/x-vCard")) {

						NdefVcardRecordBase record = new NdefVcardRecordBase ();
						byte[] payloadBytes = lastTagRecordPayload.Take ((int)last_len).ToArray ();

						record.Payload = payloadBytes;

						record.Id = lastTagRecordID.Take (idLength).ToArray ();


						tagRecords.Add (record);
					} else {

						NdefRecord record = new NdefRecord ();
						record.TypeNameFormat = NdefRecord.TypeNameFormatType.Mime;
						byte[] payloadBytes = lastTagRecordPayload.Take ((int)last_len).ToArray ();

						record.Payload = payloadBytes;

						record.Id = lastTagRecordID.Take (idLength).ToArray ();


						// The type is cut at the first NUL so the record type does not carry the
						// buffer's zero padding.
						record.Type = GetMimeType (lastTagRecordType);

						tagRecords.Add (record);
					}

				//type not supported
				} else {
					// Records with other TNFs are skipped and reading continues with the next
					// record.
					LOG.Error ("Unkown type, TODO: Implement");
				}
			}				

			return tagRecords;
		}

		/// <summary>
		/// Gets the number of NDEF records on the tag, 0 when the reader fails
		/// </summary>
		/// <returns>The record count.</returns>
		/// <param name="device">NfcDeviceUfr</param>
		internal unsafe int GetRecordCount (NfcDeviceUfr device)
		{
			byte messageCount, recordCount, badMessageCount, badRecordCount, emptyMessageCount;
			DL_STATUS status = uFCoder.get_ndef_record_count (device.hnd, &messageCount, &recordCount,
				&badMessageCount, &badRecordCount, &emptyMessageCount);
			if (status != DL_STATUS.UFR_OK) {
				return 0;
			}
			return recordCount;
		}

		/// <summary>
		/// Formats the tag for NDEF, its records are erased
		/// </summary>
		/// <param name="reader">NfcDeviceUfr.</param>
		internal void FormattingTag (NfcDeviceUfr reader)
		{
			DL_STATUS status = uFCoder.ndef_card_initialization (reader.hnd);
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException ("Error while formatting tag: " + status.ToString ());
			}
		}

		/// <summary>
		/// Gets the MimeType of the MediaType NdefRecord
		/// </summary>
		/// <returns>MimeType as bytearray</returns>
		/// <param name="type">Type.</param>
		internal byte[] GetMimeType (byte[] type)
		{
			string str = Encoding.Default.GetString (type);
			// Everything from the first NUL onward is dropped. A buffer without a NUL is returned
			// whole.
			str = str.Split ('\0') [0];
			return Encoding.UTF8.GetBytes (str);
		}

		/// <summary>
		/// Get the TNF-Infos as string
		/// </summary>
		/// <returns>TNF as string</returns>
		/// <param name="tnf">Tnf.</param>
		internal string GetTnfInfo (NdefRecord.TypeNameFormatType tnf)
		{
			String tnfInfo = "";
			switch (tnf) {
			case NdefRecord.TypeNameFormatType.Empty:
				tnfInfo = ("empty record type");
				break;
			case NdefRecord.TypeNameFormatType.NfcRtd:
				tnfInfo = ("NFC Forum well-known type");
				break;
			case NdefRecord.TypeNameFormatType.Mime:
				tnfInfo = ("MIME media record type");
				break;
			case NdefRecord.TypeNameFormatType.Uri:
				tnfInfo = ("absolut URI record type");
				break;
			case NdefRecord.TypeNameFormatType.ExternalRtd:
				tnfInfo = ("external record type");
				break;
			case NdefRecord.TypeNameFormatType.Unchanged:
				tnfInfo = ("unchanged record type");
				break;
			case NdefRecord.TypeNameFormatType.Unknown:
				tnfInfo = ("unknown record type");
				break;
			case NdefRecord.TypeNameFormatType.Reserved:
				tnfInfo = ("reserved record type");
				break;
			}
			return tnfInfo;
		}

		/// <summary>
		/// Gets the uri identifier code. 
		/// </summary>
		/// <returns>The uri identifier code.</returns>
		/// <param name="url">URL.</param>
		internal int GetUriIdentifierCode (string url)
		{
			// Returns the length of the longest code the URL starts with, the prefix a URI record
			// abbreviates. Returns 0 if the URL starts with none.
			int length = 0;
			foreach (string uriIdCode in NdefUtil.URIIDENTIFIERCODES) {

				if (url.StartsWith (uriIdCode, StringComparison.Ordinal) && uriIdCode.Length > length) {
					length = uriIdCode.Length;
				}
			}
			return length;
		}

		/// <summary>
		/// Gets the plaintext of (N)type records return "" on ERROR
		/// </summary>
		/// <returns>The plaintext of (N)type record.</returns>
		/// <param name="record">Record.</param>
		internal string GetPlaintextOfTypes (NdefRecord record)
		{
			string plaintext = "";

			if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcRtd) {
				if (record.Type [0] == 0x55) {
					plaintext = NdefUtil.GetUrlAsString (record);
				} else if (record.Type [0] == 0x54) {
					plaintext = NdefUtil.GetTextAsString (record);

				}
			} else if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.Mime) {

				if (Encoding.UTF8.GetString (record.Type).Contains ("text/x-vCard")) {
					plaintext = NdefUtil.GetVCardAsString (record);
				} else {
					plaintext = NdefUtil.GetMimeAsString (record);
				}
			}
	
			return plaintext;
		}

		/// <summary>
		/// Checks if card was removed while processing
		/// </summary>
		/// <param name="device">NfcDeviceUfr</param>
		internal bool CheckIfCardRemoved (NfcDeviceUfr device)
		{
			// Returns false when no UID was stored yet. It returns true only when a stored UID
			// differs from the current one, including when the read fails and yields the zero
			// string.
			if (!GetCardUID (device).Equals (device.LastUid) && device.LastUid != null) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Check if lock bits are 1 (NTAG)
		/// </summary>
		/// <returns><c>true</c>, if locked was checked, <c>false</c> otherwise.</returns>
		/// <param name="device">NfcDeviceUfr</param>
		internal bool CheckIfLocked (NfcDeviceUfr device)
		{
			byte[] buffer_read = new byte[16];
			byte block_to_read, Key_Number;
			byte[] Key = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

			Key_Number = (byte)MIFARE_KEY_TYPE.KT_KEY_A;
			block_to_read = 2;
			// Block 2 is read because its bytes 2 and 3 hold the static lock bits that LockNTag
			// sets.
			uFCoder.BlockRead_PK (device.hnd, buffer_read, block_to_read, Key_Number, Key);

			// The tag counts as locked only if both lock bytes are 0xFF, exactly as LockNTag
			// writes them.
			if (buffer_read [2] == 0xFF && buffer_read [3] == 0xFF) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the mirror variant for the ndefrecord mirroring placeholders
		/// </summary>
		/// <returns>The mirror variant.</returns>
		/// <param name="url">URL.</param>
		internal MIRRORING_VARIANT GetMirrorVariant (string url)
		{
			// Only the first variant found is used. "{uidxcnt}" does not contain "{uid}", so the
			// checks do not shadow each other.
			if (url.IndexOf ("{uid}") != -1) {
				return MIRRORING_VARIANT.UID;
			} else if (url.IndexOf ("{cnt}") != -1) {
				return MIRRORING_VARIANT.CNT;
			} else if (url.IndexOf ("{uidxcnt}") != -1) {
				return MIRRORING_VARIANT.UIDxCNT;
			}
			return MIRRORING_VARIANT.NO_MIRRORING;
		}

		/// <summary>
		/// Determine the position of the mirror value in the plaintext as the payload holds it
		/// (a URI without its abbreviated prefix, a text with its language code)
		/// </summary>
		/// <returns>The mirror position in whole record.</returns>
		/// <param name="record">Record.</param>
		internal int GetMirrorPos (NdefRecord record)
		{
			string plaintext = GetPlaintextOfTypes (record);
			int uriIdCodeCount = 0;
			int add = 0;
			if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcRtd && record.Type [0] == 0x55) {
				uriIdCodeCount = GetUriIdentifierCode (plaintext);
			}
			if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcRtd && record.Type [0] == 0x54) {
				add = 2;
			}

			int pos = -1;

			// Order matters here. cntMirror is a prefix of uidMirror, and uidxcntMirror starts
			// with uidMirror. Checking uid first means the position of a full UID placeholder is
			// reported rather than a match inside it.
			pos = plaintext.IndexOf (uidMirror);
			if (pos != -1) {
				return pos - uriIdCodeCount + add;
			}
			pos = plaintext.IndexOf (cntMirror);
			if (pos != -1) {
				return pos - uriIdCodeCount + add;
			}
			pos = plaintext.IndexOf (uidxcntMirror);
			if (pos != -1) {
				return pos - uriIdCodeCount + add;
			}

			// Returns -1 when no placeholder is present. WriteTag then writes with mirrorPos 0 and
			// both mirroring flags 0.
			return pos;
		}

		/// <summary>
		/// Checks the mirroring.
		/// </summary>
		/// <returns>The mirroring.</returns>
		/// <param name="record">Record.</param>
		internal MIRRORING_VARIANT CheckMirroring (NdefRecord record)
		{
			string plaintext = GetPlaintextOfTypes (record);
			if (plaintext == null) {
				throw new TagUnknownException ("plaintext is null");
			}
			return GetMirrorVariant (plaintext);
		}

		/// <summary>
		/// Parsepayload before writing on tag
		/// </summary>
		/// <returns>The payload.</returns>
		/// <param name="record">Record.</param>
		/// <param name="mirrorVariant">Mirror variant.</param>
		internal NdefRecord ParsePayload (NdefRecord record, MIRRORING_VARIANT mirrorVariant)
		{
			string plaintext = GetPlaintextOfTypes (record);
			if (mirrorVariant == MIRRORING_VARIANT.UID) {
				// Placeholders are replaced by zero strings of 14, 6 or 21 characters. These
				// reserve the space the tag fills with the mirrored UID, counter, or UID "x"
				// counter.
				plaintext = plaintext.Replace ("{uid}", uidMirror);
			} else if (mirrorVariant == MIRRORING_VARIANT.CNT) {
				plaintext = plaintext.Replace ("{cnt}", cntMirror);
			} else if (mirrorVariant == MIRRORING_VARIANT.UIDxCNT) {
				plaintext = plaintext.Replace ("{uidxcnt}", uidxcntMirror);
			}

			if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcRtd) {
				//RecordType is UriRecord --> Uri Record = 0x55 U
				if (record.Type [0] == 0x55) {
					return new NdefUriRecord () {
						Uri = plaintext,
						Id = record.Id
					};
				}
				//RecordType is TextRecord -->Text Record = 0x54 T
				else if (record.Type [0] == 0x54) {
					return new NdefTextRecord () {
						Text = plaintext,
						Id = record.Id
					};
				}
			} else if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.Mime) {
				if (Encoding.UTF8.GetString (record.Type).Contains ("text/x-vCard")) {
					NdefVcardRecordBase result = new NdefVcardRecordBase ();
					byte[] payload = Encoding.UTF8.GetBytes (plaintext);
					result.Payload = payload;
					result.Id = record.Id;
					return result;
				} else {
					
					NdefRecord result = new NdefRecord () {
						TypeNameFormat = NdefRecord.TypeNameFormatType.Mime
					};
					byte[] payload = Encoding.UTF8.GetBytes (plaintext);

					result.Payload = payload;
					result.Id = record.Id;

					result.Type = record.Type;

					return result;
				}
			}
			// Records with any other TNF, or NfcRtd types other than U and T, are returned
			// unchanged.
			return record;

		}


		/// <summary>
		/// Locks a NTAG 21x tag
		/// </summary>
		/// <param name="reader">NfcDeviceUfr.</param>
		/// <param name="TagToLock">TagToLock.</param>
		public void LockNTag (NfcDeviceUfr reader, TagUfr TagToLock)
		{
			byte[] buffer;
			byte Block, Key_Number;

			byte[] Key = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

			Key_Number = (byte)MIFARE_KEY_TYPE.KT_KEY_A; //not used for NTAGs but passed from dll
			Block = 2; //block 2, bytes 2 and 3 for NTAG21x

			// The rest of the 16-byte buffer stays zero. Only bytes 2 and 3 carry the lock bits.
			buffer = Enumerable.Repeat ((byte)0, 16).ToArray ();

			buffer [2] = 0xFF; //blocks 4-15
			buffer [3] = 0xFF;
			DL_STATUS status = uFCoder.BlockWrite_PK (reader.hnd, buffer, Block, Key_Number, Key);

			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("Lock failed - error while writing the static lock bytes");
				return;
			}
			// IsLocked is set only after the write succeeds. On failure the method only logs and
			// returns.
			TagToLock.IsLocked = true;
			LOG.Info ("Lock successfull");
		}


		/// <summary>
		/// Sets the password.
		/// </summary>
		/// <param name="TagToLock">Tag to lock.</param>
		/// <param name="password">Password.</param>
		/// <param name="pLevel">P level.</param>
		internal void SetPassword (TagUfr TagToLock, string password, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION)
		{
			// Eight hex characters make the four password bytes. Other lengths are logged and
			// ignored without throwing.
			if (password.Length != 8) {
				Console.WriteLine ("password length is not correct: length must be 8 characters long");
				LOG.Info ("password length is not correct: length must be 8 characters long");
				return;
			}
			// StringToByteArray decides the length, which is 4 for 8 characters.
			byte[] pwd = StringToByteArray (password);
			SetPassword (TagToLock, pwd, pLevel);
		}

		/// <summary>
		/// Sets the password.
		/// </summary>
		/// <param name="TagToLock">Tag to lock.</param>
		/// <param name="pwd">Pwd.</param>
		/// <param name="pLevel">P level.</param>
		internal void SetPassword (TagUfr TagToLock, byte[] pwd, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION)
		{
			if (pwd.Length != 4) {
				Console.WriteLine ("password length is not correct: length must be 4 bytes long");
				LOG.Info ("password length is not correct: length must be 4 bytes long");
				return;
			}
			// Password change only supported for NTAG21x
			if (!TagToLock.Tag_Type.ChipName.Contains ("NTAG21")) {
				return;
			}

			byte page_address = 0;
			byte Key_Number = (byte)MIFARE_KEY_TYPE.KT_KEY_A; //not used for NTAGs but passed from dll
			byte[] Key = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };


			// Prepare password buffer
			byte[] password = { 255, 255, 255, 255 };
			System.Buffer.BlockCopy (pwd, 0, password, 0, 4);


			// Write new password
			if (TagToLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 43; // NTAG213 PWD page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 133; // NTAG215 PWD page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 229; // NTAG216 PWD page address
			}
			DL_STATUS status = uFCoder.BlockWrite_PK (password, page_address, Key_Number, Key); // Write PWD

			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status while writing the password not ok");
				return;
			}

			// Get PACK page address
			if (TagToLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 41;// NTAG213 PACK - 2 page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 131; // NTAG215 PACK - 2 page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 227; // NTAG216 PACK - 2 page address
			}
			// PACK and AUTH0 pages are read first so that only one byte changes and the other
			// bytes of the page are written back as they were.
			byte[] pack = new byte[4];

			status = uFCoder.BlockRead_PK (pack, page_address, Key_Number, Key);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while reading password page address");
				return;
			}
			// Write PACK page address
			pack [3] = 0;

			status = uFCoder.BlockWrite_PK (pack, page_address, Key_Number, Key);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while setting password page address");
				return;
			}

			// Get AUTH0 page address
			if (TagToLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 42;// NTAG213 AUTH0 - 2 page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 132; // NTAG215 ATUH0 - 2 page address
			} else if (TagToLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 228; // NTAG216 AUTH0 - 2 page address
			}
			byte[] auth0 = new byte[4];
			status = uFCoder.BlockRead_PK (auth0, page_address, Key_Number, Key);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while reading password authentication level");
				return;
			}
			// Write AUTH0 page address
			auth0 [0] = (byte)pLevel;

			status = uFCoder.BlockWrite_PK (auth0, page_address, Key_Number, Key);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while removing password authentication level");
				LOG.Info ("Feature read-write protection experimental");
				return;
			}
			LOG.Info ("Password set successfully");
		}

		/// <summary>
		/// Removes the password.
		/// </summary>
		/// <param name="TagToRemoveLock">Tag to remove lock.</param>
		/// <param name="password">Password.</param>
		internal void RemovePassword (TagUfr TagToRemoveLock, string password, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION)
		{
			if (password.Length != 8) {
				Console.WriteLine ("password length is not correct: length must be 8 characters long");
				LOG.Info ("password length is not correct: length must be 8 characters long");
				return;
			}
			byte[] pwd = StringToByteArray (password);
			RemovePassword (TagToRemoveLock, pwd, pLevel);
		}

		/// <summary>
		/// Removes the password.
		/// </summary>
		/// <param name="TagToRemoveLock">Tag to remove lock.</param>
		/// <param name="pwd">Pwd.</param>
		/// <param name="pLevel">P level.</param>
		internal void RemovePassword (TagUfr TagToRemoveLock, byte[] pwd, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION)
		{
			if (pwd.Length != 4) {
				Console.WriteLine ("password length is not correct: length must be 4 bytes long");
				LOG.Info ("password length is not correct: length must be 4 bytes long");
				return;
			}
			// Password removal only supported for NTAG21x
			if (!TagToRemoveLock.Tag_Type.ChipName.Contains ("NTAG21")) {
				return;
			}

			byte page_address = 0;
			// For removal the tag is authenticated with the current password, passed as key B.
			const byte Key_Number = (byte)MIFARE_KEY_TYPE.KT_KEY_B;

			// Prepare password buffer
			byte[] pw = { 255, 255, 255, 255 };
			System.Buffer.BlockCopy (pwd, 0, pw, 0, 4);
			// The key parameter is six bytes. The four password bytes go first and the last two
			// stay 0xFF.
			byte[] pwd_tmp = { 255, 255, 255, 255, 255, 255 };
			System.Buffer.BlockCopy (pwd, 0, pwd_tmp, 0, 4);

			if (TagToRemoveLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 43; // NTAG213 PWD page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 133; // NTAG215 PWD page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 229; // NTAG216 PWD page address
			}
			// Write new password - passwords are already stored in the authentication buffer
			DL_STATUS status = uFCoder.BlockWrite_PK (pw, page_address, Key_Number, pwd_tmp);

			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status while removing the password not ok");
				return;
			}




			if (TagToRemoveLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 41; // NTAG213 PACK - 2 page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 131; // NTAG215 PACK - 2 page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 227; // NTAG216 PACK - 2 page address
			}
			byte[] pack = new byte[4];
			// Get PACK page address
			status = uFCoder.BlockRead_PK (pack, page_address, Key_Number, pwd_tmp);

			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while reading password page address");
				return;
			}
			// Restore default PACK page address
			pack [3] = 0xFF; // Restore default value
			status = uFCoder.BlockWrite_PK (pack, page_address, Key_Number, pwd_tmp);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while removing password page address");
				return;
			}


			if (TagToRemoveLock.Tag_Type.ChipName == "NTAG213") {
				page_address = 42; // NTAG213 AUTH0 - 2 page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG215") {
				page_address = 132; // NTAG215 ATUH0 - 2 page address
			} else if (TagToRemoveLock.Tag_Type.ChipName == "NTAG216") {
				page_address = 228; // NTAG216 AUTH0 - 2 page address
			}
			// Get AUTH0 page address
			byte[] auth0 = new byte[4];
			status = uFCoder.BlockRead_PK (auth0, page_address, Key_Number, pwd_tmp);

			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while reading password authentication level");
				return;
			}
			// Restore default AUTH0 page address
			auth0 [0] = (byte)pLevel;

			status = uFCoder.BlockWrite_PK (auth0, page_address, Key_Number, pwd_tmp);
			if (status != DL_STATUS.UFR_OK) {
				LOG.Error ("status error while removing password authentication level");
				LOG.Info ("Feature read-write protection experimental");
				return;
			}
			LOG.Info ("Password removed successfully");
		}

		/// <summary>
		/// Strings to byte array. format: hexstring
		/// </summary>
		/// <returns>The to byte array.</returns>
		/// <param name="hex">Hex.</param>
		internal static byte[] StringToByteArray (string hex)
		{

			// An odd length throws. Characters are not checked, so a non-hex character gives a
			// wrong byte instead of an error.
			if ((hex.Length % 2) == 1) {
				throw new ArgumentException ("The binary key cannot have an odd number of digits");
			}
			byte[] arr = new byte[hex.Length >> 1];

			for (int i = 0; i < (hex.Length >> 1); ++i) {
				arr [i] = (byte)((GetHexVal (hex [i << 1]) << 4) + (GetHexVal (hex [(i << 1) + 1])));
			}

			return arr;
		}

		/// <summary>
		/// Keyses from string to byte array. format: string
		/// </summary>
		/// <returns>The from string to byte array.</returns>
		/// <param name="hex">Hex.</param>
		internal static byte[] KeysFromStringToByteArray (string hex)
		{

			int NumberChars = hex.Length;
			// An empty string yields an empty array. An odd length throws from Substring at the
			// last pair.
			byte[] bytes = new byte[NumberChars / 2];
			for (int i = 0; i < NumberChars; i += 2)
				bytes [i / 2] = Convert.ToByte (hex.Substring (i, 2), 16);
			return bytes;
		}

		/// <summary>
		/// Gets the hex value.
		/// </summary>
		/// <returns>The hex value.</returns>
		/// <param name="hex">Hex.</param>
		internal static int GetHexVal (char hex)
		{
			int val = hex;
			// Examples: '7' (55) gives 7, 'A' (65) gives 10, and 'a' (97) gives 10.
			return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
		}


		/// <summary>
		/// Gets the card len. for read function
		/// </summary>
		/// <returns>The card len.</returns>
		/// <param name="cardtype">Cardtype.</param>
		int GetCardLen (DLOGIC_CARD_TYPE cardtype)
		{
			int num_mem_bytes;

			switch (cardtype) {
			// The classic card sizes are literal byte counts. NTAG and Ultralight sizes come from
			// TagType.UserDataSize.
			case DLOGIC_CARD_TYPE.DL_MIFARE_MINI:
				num_mem_bytes = 320;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_CLASSIC_1K:
				num_mem_bytes = 752;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_CLASSIC_4K:
				num_mem_bytes = 3440;
				break;
			case DLOGIC_CARD_TYPE.DL_NTAG_203:
				num_mem_bytes = TagType.NTag203.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_NTAG_213:
				num_mem_bytes = TagType.NTag213.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_NTAG_215:
				num_mem_bytes = TagType.NTag215.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_NTAG_216:
				num_mem_bytes = TagType.NTag216.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT:
				num_mem_bytes = TagType.Ultralight.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_C:
				num_mem_bytes = TagType.UltralightC.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_11:
				num_mem_bytes = TagType.UltralightEV1.UserDataSize;
				break;
			case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_21:
				num_mem_bytes = 144;
				break;
			case DLOGIC_CARD_TYPE.DL_NT3H_1101:
			case DLOGIC_CARD_TYPE.DL_NT3H_2111:
			case DLOGIC_CARD_TYPE.DL_NT3H_2211:
				num_mem_bytes = 888; //because the tag builds up some sectors
				break;
			case DLOGIC_CARD_TYPE.DL_NT3H_1201:
				num_mem_bytes = 1904;
				break;
			case DLOGIC_CARD_TYPE.DL_GENERIC_ISO14443_4:
				num_mem_bytes = 0x2000;
				break;
			default:
				LOG.Error ("cardtyp not supported");
				// Unsupported card types give 0 after logging.
				num_mem_bytes = 0;
				break;
			}
			return num_mem_bytes;
		}

		/// <summary>
		/// Reads the tag.
		/// </summary>
		/// <returns>The tag.</returns>
		/// <param name="device">NfcDeviceUfr</param>
		public TagUfr ReadTag (NfcDeviceUfr device)
		{
			LOG.Trace ("ReadTag Method begin");
			//returned tag w/ records and type
			TagUfr tagToReturn = null;
			//first try to get tagtype
			LOG.Trace ("try to get TagType");
			TagType tagType = GetTagType (device);
			if (tagType != null) {
				LOG.Trace ("Tagtype is not null");
				tagToReturn = new TagUfr ();
				tagToReturn.Tag_Type = tagType;

				//next is checking if the tag been locked
				LOG.Trace ("Check if Card is Locked");
				// The lock check runs before the UID is read and is recorded even if the UID read
				// then fails.
				tagToReturn.IsLocked = CheckIfLocked (device);

				//now get the uid
				LOG.Trace ("Get UID from card");
				string uid = GetCardUID (device);
				// The zero string is GetCardUID's failure value. A tag without a readable UID is
				// reported as null.
				if (uid == uidMirror) {

					tagToReturn = null;
					LOG.Trace ("UID is null");
				} else {


					// AlreadyRead is true when the same UID was returned by the previous read.
					// LastUid is updated only when it changes.
					if (uid.Equals (device.LastUid)) {
						tagToReturn.AlreadyRead = true;
					} else {
						tagToReturn.AlreadyRead = false;
						device.LastUid = uid;
					}


					tagToReturn.UID = uid;


					//next try to get all records
					LOG.Trace ("Try to get all records");
					List<NdefRecord> records = GetRecords (device);

					tagToReturn.NdefRecords = records;
				}
			}

			return tagToReturn;
		}

		/// <summary>
		/// Writes the Tag on ntag21x
		/// </summary>
		/// <param name="reader">NfcDevicveUfr.</param>
		/// <param name="TagToWrite">TagToWrite.</param>
		/// <param name="writeLockTag">If set to <c>true</c> write lock tag.</param>
		/// <param name="overrideTag">If set to <c>true</c> override tag.</param>
		public unsafe void WriteTag (NfcDeviceUfr reader, TagUfr TagToWrite, bool writeLockTag, bool overrideTag)
		{
			LOG.Debug ("Write tag on card");

			DL_STATUS status = DL_STATUS.UNKNOWN_ERROR;
			// Without override, the records already on the card come first and the new records
			// follow. All of them are then rewritten after formatting.
			if (!overrideTag) {

				List<NdefRecord> recordsFromCard = GetRecords (reader);
				foreach (NdefRecord record in TagToWrite.NdefRecords) {
					recordsFromCard.Add (record);

				}
				TagToWrite.NdefRecords = recordsFromCard;


			}

			// Formatting comes after reading the old records and before writing, so the card holds
			// only the records written in this loop.
			FormattingTag (reader);

			


			int count = 0;
			foreach (NdefRecord record in TagToWrite.NdefRecords) {
				count++;
				LOG.Info ("Writing record {0}/{1}", count, TagToWrite.NdefRecords.Count);
				NdefRecord tempRecord = record;


				MIRRORING_VARIANT mv = CheckMirroring (record);
				if (mv != MIRRORING_VARIANT.NO_MIRRORING) {
					tempRecord = ParsePayload (record, mv);
				}

				/* write record to chip */
				byte noOfBlocks;

				byte Tnf = (byte)tempRecord.TypeNameFormat;

				byte[] type = tempRecord.Type;
				byte typeLength = (byte)type.Length;

				// A missing Id becomes a 256-byte array. Its length cast to byte is 0.
				if (tempRecord.Id == null)
					tempRecord.Id = new byte[256];

				byte[] id = tempRecord.Id;
				byte idLength = (byte)id.Length;

				byte[] payload = tempRecord.Payload;
				uint payloadLen = (uint)payload.Length;

				// Records without placeholders use the plain write. Only mirrored records go
				// through the mirroring call with a position.
				if (mv == MIRRORING_VARIANT.NO_MIRRORING) {
					status = uFCoder.write_ndef_record (reader.hnd, (byte)CARD_STANDARD.ISO14443_3, out Tnf, type, out typeLength,
						id, out idLength, payload, out payloadLen, out noOfBlocks);


				} 

				else {
					int uidMirroring = 0;
					int ctrMirroring = 0;
					uint mirrorPos = 0;


					int calculatedMirrorPos = GetMirrorPos (tempRecord);


					if (calculatedMirrorPos != -1) {
						mirrorPos = (uint)calculatedMirrorPos;
						// mirrorPos is the position of the first value in payload that is going to be mirrored,
						// counted from 0. A URI's identifier code or a text's status byte stands before the
						// plaintext; a MIME or vCard payload has no such byte.
						if (tempRecord.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcRtd) {
							mirrorPos++;
						}
						// Write mirror hex for value to be mirrored.
						if (mv == MIRRORING_VARIANT.UID) {
							uidMirroring = 1;
						} else if (mv == MIRRORING_VARIANT.CNT) {
							ctrMirroring = 1;
						} else if (mv == MIRRORING_VARIANT.UIDxCNT) {
							uidMirroring = 1;
							ctrMirroring = 1;
						}
					}

					fixed (byte* typePtr = type, idPtr = id, payloadPtr = payload) {
						status = uFCoder.write_ndef_record_mirroring (reader.hnd, (byte)CARD_STANDARD.ISO14443_3, &Tnf, typePtr, &typeLength,
							idPtr, &idLength, payloadPtr, &payloadLen, &noOfBlocks, uidMirroring, ctrMirroring, mirrorPos);
					}
				}
				// Throwing here leaves the records before this one already on the card. The lock
				// is not applied.
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException ("Error while writing tag: " + status.ToString ());


				}

				LOG.Info ("Writing successfull");




			}
			// Locking happens only after every record was written successfully.
			if (writeLockTag) {
				LockNTag (reader, TagToWrite);
			}




		}

		/// <summary>
		/// Changes key.
		/// </summary>
		/// <param name="reader">Reader.</param>
		/// <param name="key_no">Key no.</param>
		/// <param name="authKey">Auth key.</param>
		/// <param name="newKey">New key.</param>
		/// <param name="oldKey">Old key.</param>
		internal void ChangeKey (NfcDeviceUfr reader, byte key_no, byte[] authKey, byte[] newKey, byte[] oldKey)
		{

			// All three keys must be 16 bytes. Otherwise the method logs and returns without
			// throwing, and the caller cannot tell.
			if (authKey.Length != 16) {
				Console.WriteLine ("Authentification key must be 16 bytes long");
				LOG.Error ("Authentification key must be 16 bytes long");
				return;
			}
			if (newKey.Length != 16) {
				Console.WriteLine ("New key must be 16 bytes long");
				LOG.Error ("New key must be 16 bytes long");
				return;
			}
			if (oldKey.Length != 16) {
				Console.WriteLine ("Old key must be 16 bytes long");
				LOG.Error ("Old key must be 16 bytes long");
				return;
			}

			DL_STATUS status = uFCoder.nt4h_change_key_pk (reader.hnd, authKey, key_no, newKey, oldKey);

			// A failure is thrown only for key numbers 0, 2 and 3. Other key numbers fail
			// silently.
			if (status != DL_STATUS.UFR_OK && key_no == 0) {
				throw new NfcWritingException ("Exception while changing master key");
			} else if (status != DL_STATUS.UFR_OK && key_no == 2) {
				throw new NfcWritingException ("Exception while changing sdmMeta key");
			} else if (status != DL_STATUS.UFR_OK && key_no == 3) {
				throw new NfcWritingException ("Exception while changing sdmFile key");
			}

		}

		/// <summary>
		/// Writes the tag.
		/// </summary>
		/// <param name="reader">Reader.</param>
		/// <param name="TagToWrite">Tag to write.</param>
		/// <param name="currentMaster">Current master.</param>
		/// <param name="newMaster">New master.</param>
		/// <param name="sdmMeta">Sdm meta.</param>
		/// <param name="sdmFile">Sdm file.</param>
		public void WriteDnaTag (NfcDeviceUfr reader, TagUfr TagToWrite, string currentMaster, string newMaster, string sdmMeta, string sdmFile)
		{
			DL_STATUS status;
			const byte currCommunicationMode = 3;

			byte fileNo = 0;
			byte keyNo = 0;
			byte newCommunicationMode = 0;
			byte readKeyNo = 0;
			byte writeKeyNo = 0;
			byte readWriteKeyNo = 0;
			byte changeKeyNo = 0;
			byte uidEnable = 0;
			byte readCtrEnable = 0;
			byte readCtrLimitEnable = 0;
			byte encFileDataEnable = 0;
			byte metaDataKeyNo = 0;
			byte fileDataReadKeyNo = 0;
			byte readCtrKeyNo = 0;
			uint uidOffset = 0;
			uint readCtrOffset = 0;
			uint piccDataOffset = 0;
			uint macInputOffset = 0;
			uint encOffset = 0;
			uint encLength = 0;
			uint macOffset = 0;
			uint readCtrLimit = 0;

			int text_idx = 0;
			int valuePos = 0;
			byte[] url = new byte[256];

			fileNo = 0x02;
			newCommunicationMode = 0x00;
			readKeyNo = 0x0E;
			writeKeyNo = 0x02;
			readWriteKeyNo = 0x02;
			metaDataKeyNo = 0x02;
			uidEnable = 0x01;
			readCtrEnable = 0x01;
			encFileDataEnable = 0x00;
			fileDataReadKeyNo = 0x03;
			readCtrLimitEnable = 0x00;
			readCtrLimit = 0x04;
			// DNATag CHANGE PERMISSIONS

			if (currentMaster == null) {
				currentMaster = defaultMasterKey;
				LOG.Info ("Current Master Key is set to default, bc the input was null");
			}
			if (newMaster == null) {
				newMaster = "";
				LOG.Info ("New Master Key is null");
			}
			if (sdmMeta == null) {
				sdmMeta = "";
				LOG.Info ("SDM Meta Key is null");
			}
			if (sdmFile == null) {
				sdmFile = "";
				LOG.Info ("SDM File Key is null");
			}
			byte[] currKey = KeysFromStringToByteArray (currentMaster);
			byte[] newMasterKey = KeysFromStringToByteArray (newMaster);
			byte[] sdmMetaKey = KeysFromStringToByteArray (sdmMeta);
			byte[] sdmFileKey = KeysFromStringToByteArray (sdmFile);

			foreach (NdefRecord record in TagToWrite.NdefRecords) {
				LOG.Debug ("Check all records");
				string plaintext = GetPlaintextOfTypes (record);

				if (plaintext == "") {
					throw new NfcReadingException ("Error while reading plaintext from record");

				}
				

				// The seven header bytes sit at url[0..6] and the URL text starts at url[7]. That
				// is why every offset below carries "+ 7". Bytes 1 and 4 are filled in once the
				// total length is known.
				byte[] recordHeader = { 0x00, 0x00, 0xD1, 0x01, 0x00, 0x55, 0x00 };

				//generate sdmurl only without https
				if (plaintext.Contains ("https://")) {
					Array.Copy (new byte[] { 0x00, 0x00, 0xD1, 0x01, 0x00, 0x55, 0x04 }, recordHeader, 7);
					plaintext = plaintext.Remove (0, 8);
				}
				//add url in clear text to view url or other
				byte[] plaintextbyte = Encoding.UTF8.GetBytes (plaintext);

				text_idx = plaintextbyte.Length;
				// url is 256 bytes, so the text plus the appended "&m=", "&s=" fields and header
				// must fit in it. Otherwise Array.Copy or the indexed writes throw.
				Array.Copy (plaintextbyte, 0, url, 7, plaintextbyte.Length);//copy to url




				//add to url string and add byte-array with 0

				url [text_idx + 7] = Convert.ToByte ('&');// append &
				text_idx++;
				url [text_idx + 7] = Convert.ToByte ('m');
				url [text_idx + 7 + 1] = Convert.ToByte ('=');
				Array.Copy (Enumerable.Repeat ((byte)0x30, 32).ToArray (), 0, url, text_idx + 7 + 2, 32);//generate 32 x 0x30 and copy to url

				// save file and meta start offset
				piccDataOffset = (uint)(text_idx + 7 + 2);
				text_idx += 34;



				// fileDataReadKeyNo is fixed to 0x03 above, so this block always runs here.
				if (fileDataReadKeyNo != 14) {
					byte sig_size = 16;
					if (encFileDataEnable == 1) {
						byte data_len = 0;
						byte buff_size = 0;

						byte[] data = System.Text.Encoding.ASCII.GetBytes ("123456789");
						data_len = (byte)data.Length; // data to encrypt
						url [text_idx + 7] = Convert.ToByte ('f');//append f=
						url [text_idx + 7 + 1] = Convert.ToByte ('=');
						buff_size = data_len;


						// Data length is padded up to a multiple of 16 and then doubled. For
						// example, the 9 bytes of "123456789" give 16 and then 32.
						if (Convert.ToBoolean (data_len % 0x10)) {
							buff_size += (byte)(0x10 - ((data_len) % 0x10));
						}
						buff_size = (byte)(buff_size * 2);
						Array.Copy (Enumerable.Repeat ((byte)0x00, buff_size).ToArray (), 0, url, text_idx + 7 + 2, buff_size);


						Array.Copy (data, 0, url, text_idx + 7 + 2, data_len);

						encOffset = (uint)(text_idx + 7 + 2);
						// The MAC input starts sig_size bytes before the encrypted field.
						macInputOffset = (uint)(encOffset - sig_size);
						encLength = buff_size; // generated buffered data which is going to be encrypted (f= 18h)
						text_idx += buff_size + 2;
					}
					// Append meta uid before sig
					url [text_idx + 7] = Convert.ToByte ('&');
					url [text_idx + 7 + 1] = Convert.ToByte ('s');
					url [text_idx + 7 + 2] = Convert.ToByte ('=');
					// Continuing the 20-byte example: "&s=" occupies 62..64 and 16 '0' bytes
					// occupy 65..80. macOffset becomes 65, macInputOffset becomes 49 and text_idx
					// becomes 74.
					Array.Copy (Enumerable.Repeat ((byte)0x30, 16).ToArray (), 0, url, text_idx + 7 + 3, 16);//generate 16 x 0x30 and copy to url

					if (encFileDataEnable == 0) {
						// Without encrypted file data, the MAC input offset is taken relative to
						// the signature field instead.
						macInputOffset = (uint)(text_idx + 7 + 3 - sig_size);
					}
					macOffset = (uint)(text_idx + 7 + 3);
					text_idx += 19;
				}



				// Finish record header payload len (from first byte of record type to last byte of payload)
				recordHeader [1] = (byte)(text_idx + 5);
				// Finish record payload len


				recordHeader [4] = (byte)(text_idx + 1);
				Array.Copy (recordHeader, url, 7);


				/* the code below shows how to save the configuration to NDEF file and
				 * after that, configuration is saved to DNA chip */
				valuePos = text_idx + 7;
				LOG.Debug ("Try to change sdm settings");
				// SDM settings are applied with the current master key before the data is written.
				// The write below must happen after this call and the global parameters call.
				status = uFCoder.nt4h_change_sdm_file_settings_pk (reader.hnd, currKey, fileNo, keyNo, currCommunicationMode, newCommunicationMode,
					readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable,
					metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset,
					encOffset, encLength, macOffset, readCtrLimit);
				/* set global DNA parameters */
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException ("Error while changing sdm file settings " + status.ToString ());
				}
				LOG.Debug ("Try to set global parameters");
				status = uFCoder.nt4h_set_global_parameters (reader.hnd, fileNo, writeKeyNo, newCommunicationMode);
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException ("Set global parameters failed: " + status.ToString ());
				}


				/* write DNA data */

				/* CAUTION !!!  OVERLAP_ERROR may appear if you want to write over previous UID mirroring or SDM settings in the
				 * file even if you will not use it, because in this demo we use UID and SDM at once. */
				// DNA_WRITE
				ushort errCode = 0;
				LOG.Debug ("Try to write url on dna tag");
				// Every record is written from offset 0 of the same file, so with several records
				// only the last one stays on the tag.
				status = uFCoder.LinearWrite_PK (reader.hnd, url, 0, (ushort)(valuePos + 1), ref errCode, (byte)DNA_OPERATION_MODE.DEFAULT_MODE, currKey);

				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException ("Error while writing secure dynamic message " + status.ToString ());
				}
				LOG.Debug ("Secure dynamic message write successful");
				Console.WriteLine ("Secure dynamic message write successful");

			}

			byte[] nul = new byte[16];
			LOG.Debug ("Try to change sdmMetaKey");
			// The meta and file keys are changed while authenticated with currKey. This happens
			// before any master key change, because afterwards currKey is no longer the master
			// key.
			ChangeKey (reader, metaDataKeyNo, currKey, sdmMetaKey, nul);
			LOG.Debug ("Change sdmMetaKey successful");
			LOG.Debug ("Try to change sdmFileKey");
			ChangeKey (reader, fileDataReadKeyNo, currKey, sdmFileKey, nul);
			LOG.Debug ("Change sdmFileKey successful");

			// An empty or null newMaster yields an empty array and skips the master change. The
			// final settings call then authenticates with currKey.
			if (newMasterKey != null && newMasterKey.Length != 0) {
				LOG.Debug ("Try to change masterKey");
				byte masterKeyNo = 0;
				// After this call the tag's master key is newMasterKey, so the following settings
				// change must use newMasterKey.
				ChangeKey (reader, masterKeyNo, currKey, newMasterKey, currKey);
				LOG.Debug ("Change masterKey successful");
				// DNA_LOCK_WRITE
				writeKeyNo = 0x0F;
				status = uFCoder.nt4h_change_sdm_file_settings_pk (reader.hnd, newMasterKey, fileNo, keyNo, currCommunicationMode, newCommunicationMode,
					readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable,
					metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset,
					encOffset, encLength, macOffset, readCtrLimit);
			} else {
				// default
				writeKeyNo = 0x0F;
				status = uFCoder.nt4h_change_sdm_file_settings_pk (reader.hnd, currKey, fileNo, keyNo, currCommunicationMode, newCommunicationMode,
					readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable,
					metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset,
					encOffset, encLength, macOffset, readCtrLimit);
			}

			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException ("Error while changing sdm file settings for write lock" + status.ToString ());
			}
		}

		/// <summary>
		/// Sets the emulator data
		/// </summary>
		/// <param name="device">NfcDevice.</param>
		/// <param name="TagToWrite">Tag to write.</param>
		public void TagEmulator (NfcDevice device, TagUfr TagToWrite)
		{
			DL_STATUS status = DL_STATUS.UNKNOWN_ERROR;

			foreach (NdefRecord record in TagToWrite.NdefRecords) {


				byte Tnf = (byte)record.TypeNameFormat;

				byte[] type = record.Type;
				byte typeLength = (byte)type.Length;

				if (record.Id == null)
					record.Id = new byte[256];

				byte[] id = record.Id;
				byte idLength = (byte)id.Length;

				byte[] payload = record.Payload;
				uint payloadLen = (uint)payload.Length;

				LOG.Debug ("Try to write emulation on ndef ram");
				status = uFCoder.WriteEmulationNdefRam (Tnf, type, typeLength, id, idLength, payload, payloadLen);
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException ("Error while writing emulation on ndef ram: " + status.ToString ());
				}

			}

			/* start emulation */
			LOG.Debug ("Try to start emulation");
			// Emulation is started once, after the records are written to emulation RAM. The RAM
			// holds one record, so the last record written is the one emulated.
			status = uFCoder.TagEmulationStartRam ();
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException ("Error while starting emulation " + status.ToString ());
			}

			LOG.Info ("Emulation starting successfull");

		}

		/// <summary>
		/// Stops the emulator.
		/// </summary>
		public void StopTagEmulator ()
		{
			LOG.Debug ("Try to stop emulation");
			DL_STATUS status = uFCoder.TagEmulationStopRam ();
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException ("Error while stopping emulation " + status.ToString ());
			}
		}

		/// <summary>
		/// Writes the WiFi Tag.
		/// </summary>
		/// <param name="reader">NfcDeviceUfr.</param>
		public void WriteWiFiTag (NfcDeviceUfr reader)
		{
			byte[] recBuf = new byte[256];
			String text = "DPP:I:SN=4774LH2b4044;M:010203040506; V:2;K:MDkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDIgADURzxmttZoIRIPWGoQMV00XHWCAQIhXruVWOz0NjlkIA=;;";
			Array.Copy (new byte[] { 0x00, (byte)(text.Length + 5), 0xD1, 0x01, (byte)(text.Length + 1), 0x55, 0x00 },
				recBuf, 7);
			// The copy length is the character count, which equals the byte count only for ASCII
			// text.
			Array.Copy (Encoding.UTF8.GetBytes (text), 0, recBuf, 7, text.Length);
			ushort errCode = 0;
			DL_STATUS status = uFCoder.LinearWrite_PK (reader.hnd, recBuf, 0, (ushort)(text.Length + 7), ref errCode,
				(byte)DNA_OPERATION_MODE.DEFAULT_MODE, KeysFromStringToByteArray (defaultMasterKey));
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException ("Error while writing WiFi tag " + status.ToString ());
			}
		}

		/// <summary>
		/// Opens the reader. 
		/// Pass default value to open all readers or pass specific nfcDevices (NfcDeviceUfr.cs)
		/// </summary>
		/// <param name="devices">Device.</param>
		public unsafe void OpenReader(List<NfcDevice> devices = null)
		{
			if (devices == null)
			{
				// With no list, ReaderOpen is called and its status is not checked.
				uFCoder.ReaderOpen();
			}
			else
			{
				UIntPtr hnd;
				// Every element is cast to NfcDeviceUfr, so another NfcDevice subtype in the list
				// throws InvalidCastException.
				foreach (NfcDeviceUfr device in devices)
				{

					var status = uFCoder.ReaderList_OpenByIndex(device.index, &hnd);
					if (status == DL_STATUS.UFR_OK)
					{
						// Opened is set only on success. Failed readers keep their previous flag.
						device.Opened = true;
					}

				}

			}
		}








	}
}
