/*
 * Drives a USB HID magnetic-stripe reader through feature reports and a continuous input-report
 * loop. A per-model table, chosen in the constructor from the vendor and product IDs, maps each
 * PropertyCode to the byte the device understands. Property reads and writes go through a
 * request/response pair of feature reports, and the returned status is checked each time. String
 * and byte values are cached per PropertyCode until a set, a reset or a volatile read invalidates
 * them. The constructor starts an asynchronous read that re-arms itself after each report, turning
 * stripe data into inserted, swiped and removed events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using USB.HID;
using MsrLib;
using MsrLib.IoKit;

namespace SimpleMsrLib
{
	internal class MagtekReader : HidCardReader
	{
		/// <summary>
		/// Per-model property table: the index is a PropertyCode value and the entry is the
		/// device's property byte. An entry of 0 marks the property as unsupported, except for
		/// SoftwareId, whose device byte is itself 0.
		/// </summary>
		private class MagtekReaderParams
		{
			public readonly byte[] PropertyMap;

			public MagtekReaderParams()
			{
				PropertyMap = new byte[256];
			}
		}

		public enum InterfaceType : byte
		{
			HidProtocol = 0,
			KeyboardEmu = 1
		}

		public enum PropertyCode
		{
			SoftwareId = 0,
			SerialNumber = 1,
			PollingInterval = 2,
			MaxPacketSize = 3,
			TrackIdEnable = 4,
			InterfaceType = 5,
			MsrDirection = 6,
			CardInserted = 7,
			DeviceSerialNumber = 8,
			IsoTrackMask = 9,
			AamvaTrackMask = 10,
			MagnePrintFlags = 11,
			SendClearAamvaData = 12,
			MagneSafeVersion = 13
		}

		/// <summary>
		/// Wraps the single TrackIdEnable byte: bits 0-1, 2-3 and 4-5 hold the status of tracks 1,
		/// 2 and 3, and bit 7 holds the support mode. For example, 0x25 reads as T1=Enabled,
		/// T2=Enabled, T3=Required.
		/// </summary>
		public struct TrackConfig
		{
			private byte _data;

			public byte RawData => _data;

			public TrackSupportMode TrackSupportMode
			{
				get
				{
					return (TrackSupportMode)(byte)(_data & 0x80);
				}
				set
				{
					// Clears only bit 7 (-129 is ~0x80) and copies bit 7 of the new mode, leaving
					// the track bits untouched.
					_data = (byte)((_data & -129) | ((byte)value & 0x80));
				}
			}

			public TrackStatus this[int trackId]
			{
				get
				{
					if (trackId < 1 || trackId > 3)
					{
						throw new IndexOutOfRangeException($"Asked for track {trackId}; valid values are 1,2,3");
					}
					// Track 1 starts at bit 0, track 2 at bit 2 and track 3 at bit 4.
					int bitOffset = (trackId - 1) * 2;
					return (TrackStatus)(byte)((_data >> bitOffset) & 3);
				}
				set
				{
					if (trackId < 1 || trackId > 3)
					{
						throw new IndexOutOfRangeException($"Asked for track {trackId}; valid values are 1,2,3");
					}
					int bitOffset = (trackId - 1) * 2;
					// Clears the two-bit field first so the OR below replaces the old status
					// instead of merging with it.
					_data &= (byte)(~(3 << bitOffset));
					_data |= (byte)((byte)value << bitOffset);
				}
			}

			public TrackConfig(byte data)
			{
				_data = data;
			}

			public static implicit operator byte(TrackConfig x)
			{
				return x._data;
			}

			public static implicit operator TrackConfig(byte data)
			{
				return new TrackConfig(data);
			}

			public override string ToString()
			{
				return string.Format("TrackConfig(TrackSupportMode={0},T1={1},T2={2},T3={3})", TrackSupportMode, this[1], this[2], this[3]);
			}
		}

		public enum ResultCode : byte
		{
			Success = 0,
			Failure = 1,
			BadParameter = 2
		}

		public enum CommandCode : byte
		{
			GetProperty = 0,
			SetProperty = 1,
			ResetDevice = 2,
			LedState = 6
		}

		public enum TrackStatus : byte
		{
			Disabled = 0,
			Enabled = 1,
			Required = 2
		}

		public enum TrackSupportMode : byte
		{
			IsoOnly = 0,
			IsoAnd7Bit = 128
		}

		/// <summary>
		/// Carries the device and buffer of one pending input-report read so the completion
		/// callback can end the read and parse what arrived.
		/// </summary>
		private class StripeReadAsyncState
		{
			public IHidDevice Dev;

			public byte[] Buffer;

			public StripeReadAsyncState()
			{
			}

			public StripeReadAsyncState(IHidDevice dev, byte[] buffer)
			{
				Dev = dev;
				Buffer = buffer;
			}
		}

		private static readonly MagtekReaderParams UnknownParams;

		private static readonly MagtekReaderParams SwipeParams;

		private static readonly MagtekReaderParams InsertParams;

		private static readonly MagtekReaderParams EncryptedInsertParams;

		/// <summary>
		/// Keyed by (VendorId &lt;&lt; 16) | ProductId; models missing from it fall back to
		/// UnknownParams.
		/// </summary>
		private static Dictionary<int, MagtekReaderParams> ParamsTable;

		/// <summary>
		/// Property table for this instance, fixed in the constructor.
		/// </summary>
		private MagtekReaderParams devparam;

		public const int Track1LengthOffset = 4;

		public const int Track2LengthOffset = 5;

		/// <summary>
		/// Caches indexed by PropertyCode; null means not yet read or invalidated.
		/// </summary>
		private byte? [] _bytecache;

		private string[] _strcache;

		/// <summary>
		/// Holds the pending read while one is in flight; it is cleared first thing in the
		/// completion callback.
		/// </summary>
		private IAsyncResult stripeReadAsyncResult;

		static MagtekReader()
		{
			ParamsTable = new Dictionary<int, MagtekReaderParams>();
			// The fallback supports only SoftwareId and InterfaceType, so any other mapped
			// property throws NotSupportedException on unknown models.
			UnknownParams = new MagtekReaderParams();
			UnknownParams.PropertyMap[0] = 0;
			UnknownParams.PropertyMap[5] = 16;
			SwipeParams = new MagtekReaderParams();
			SwipeParams.PropertyMap[0] = 0;
			SwipeParams.PropertyMap[1] = 1;
			SwipeParams.PropertyMap[2] = 2;
			SwipeParams.PropertyMap[3] = 3;
			SwipeParams.PropertyMap[4] = 4;
			SwipeParams.PropertyMap[5] = 16;
			InsertParams = new MagtekReaderParams();
			InsertParams.PropertyMap[0] = 0;
			InsertParams.PropertyMap[1] = 1;
			InsertParams.PropertyMap[2] = 2;
			// Device property bytes differ per model: here MsrDirection maps to 3, while in
			// SwipeParams 3 belongs to MaxPacketSize.
			InsertParams.PropertyMap[6] = 3;
			InsertParams.PropertyMap[7] = 4;
			InsertParams.PropertyMap[3] = 5;
			InsertParams.PropertyMap[5] = 16;
			InsertParams.PropertyMap[4] = 27;
			EncryptedInsertParams = new MagtekReaderParams();
			EncryptedInsertParams.PropertyMap[0] = 0;
			EncryptedInsertParams.PropertyMap[1] = 1;
			EncryptedInsertParams.PropertyMap[2] = 2;
			EncryptedInsertParams.PropertyMap[8] = 3;
			EncryptedInsertParams.PropertyMap[13] = 4;
			EncryptedInsertParams.PropertyMap[4] = 5;
			EncryptedInsertParams.PropertyMap[9] = 7;
			EncryptedInsertParams.PropertyMap[10] = 8;
			EncryptedInsertParams.PropertyMap[3] = 10;
			EncryptedInsertParams.PropertyMap[5] = 16;
			EncryptedInsertParams.PropertyMap[11] = 21;
			ParamsTable[134283266] = SwipeParams;
			ParamsTable[134283267] = InsertParams;
			ParamsTable[134283283] = EncryptedInsertParams;
		}

		public static bool IsKnownReader(IHidDeviceCommon dev, HidCardReaderMode mode)
		{
			// Only HID mode or mode value 0 is accepted; any other mode is reported as unknown
			// without consulting the table.
			if (mode != HidCardReaderMode.HID && mode != 0)
			{
				return false;
			}
			// The casts keep each ID to 16 bits before packing; for example, vendor 0x1234 and
			// product 0x5678 give key 0x12345678.
			int key = ((ushort)dev.VendorId << 16) | (ushort)dev.ProductId;
			return ParamsTable.ContainsKey(key);
		}

		public bool IsPropertySupported(PropertyCode pc)
		{
			// SoftwareId's device byte is 0, which the table otherwise uses to mean unsupported,
			// so it is special-cased here and in MapProperty.
			if (pc == PropertyCode.SoftwareId)
			{
				return true;
			}
			byte b = devparam.PropertyMap[(int)pc];
			return b != 0;
		}

		protected byte MapProperty(PropertyCode pc)
		{
			if (pc == PropertyCode.SoftwareId)
			{
				return 0;
			}
			byte b = devparam.PropertyMap[(int)pc];
			if (b == 0)
			{
				throw new NotSupportedException(string.Format("This reader does not support the property {0}!", pc));
			}
			return b;
		}

		/// <summary>
		/// Discards all cached values, sends the reset command with an empty payload and reads back
		/// the status. On success it sets ReaderWasRemoved on the base class. A failed report
		/// exchange or a non-Success status throws HidDeviceException.
		/// </summary>
		public void ResetReader()
		{
			InitCache();
			byte[] req = new byte[dev.FeatureReportByteLength];
			req[1] = (byte)CommandCode.ResetDevice;
			req[2] = 0;
			if (!dev.SetFeatureReport(req))
			{
				throw new HidDeviceException("ResetReader(): HidD_SetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			byte[] featureReport = dev.GetFeatureReport(0);
			if (featureReport == null || featureReport.Length < 2)
			{
				throw new HidDeviceException("ResetReader(): HidD_GetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			ResultCode resultCode = (ResultCode)featureReport[1];
			if (resultCode != ResultCode.Success)
			{
				throw new HidDeviceException($"ResetReader(): Reader reported status {resultCode}");
			}
			ReaderWasRemoved = true;
		}

		/// <summary>
		/// Request layout: byte 1 is the command, byte 2 the payload length and byte 3 onward the
		/// payload. Response layout: byte 1 is the ResultCode, byte 2 the value length, and the
		/// value bytes start at byte 3. This overload takes a raw device byte and skips the table,
		/// which lets ProbeProperties try every id.
		/// </summary>
		public byte[] RawGetProperty(byte prop)
		{
			byte[] req = new byte[dev.FeatureReportByteLength];
			req[1] = (byte)CommandCode.GetProperty;
			req[2] = 1;
			req[3] = prop;
			if (!dev.SetFeatureReport(req))
			{
				throw new HidDeviceException($"GetProperty(0x{prop:x2}): HidD_SetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			byte[] featureReport = dev.GetFeatureReport(0);
			if (featureReport == null || featureReport.Length < 2)
			{
				throw new HidDeviceException($"GetProperty(0x{prop:x2}): HidD_GetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			ResultCode resultCode = (ResultCode)featureReport[1];
			if (resultCode != ResultCode.Success)
			{
				throw new HidDeviceException($"GetProperty(0x{prop:x2}): Reader reported status {resultCode}");
			}
			// For example, a response whose length byte is 3 yields bytes 3, 4 and 5 of the
			// report.
			byte[] propertyValue = new byte[featureReport[2]];
			Array.Copy(featureReport, 3, propertyValue, 0, featureReport[2]);
			return propertyValue;
		}

		/// <summary>
		/// Same exchange as the byte overload, but the code is translated through MapProperty
		/// first, so an unsupported property throws NotSupportedException before anything is sent.
		/// </summary>
		public byte[] RawGetProperty(PropertyCode prop)
		{
			byte[] req = new byte[dev.FeatureReportByteLength];
			req[1] = (byte)CommandCode.GetProperty;
			req[2] = 1;
			req[3] = MapProperty(prop);
			if (!dev.SetFeatureReport(req))
			{
				throw new HidDeviceException($"GetProperty({prop}): HidD_SetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			byte[] featureReport = dev.GetFeatureReport(0);
			if (featureReport == null)
			{
				throw new HidDeviceException($"GetProperty({prop}): HidD_GetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			ResultCode resultCode = (ResultCode)featureReport[1];
			if (resultCode != ResultCode.Success)
			{
				throw new HidDeviceException($"GetProperty({prop}): Reader reported status {resultCode}");
			}
			byte[] propertyValue = new byte[featureReport[2]];
			Array.Copy(featureReport, 3, propertyValue, 0, featureReport[2]);
			return propertyValue;
		}

		public void RawSetProperty(PropertyCode prop, byte value)
		{
			byte[] req = new byte[dev.FeatureReportByteLength];
			// Payload length 2 counts the property byte that SetPropertyCommon writes at index 3
			// plus the one value byte at index 4.
			req[2] = 2;
			req[4] = value;
			SetPropertyCommon(prop, req);
		}

		public void RawSetProperty(PropertyCode prop, byte[] value)
		{
			byte[] req = new byte[dev.FeatureReportByteLength];
			// The payload length counts the property byte plus every value byte.
			req[2] = (byte)(1 + value.Length);
			value.CopyTo(req, 3);
			SetPropertyCommon(prop, req);
		}

		/// <summary>
		/// Fills in the command and mapped property byte shared by both setters, then sends the
		/// request and checks the status the same way the getters do.
		/// </summary>
		private void SetPropertyCommon(PropertyCode prop, byte[] req)
		{
			req[1] = (byte)CommandCode.SetProperty;
			req[3] = MapProperty(prop);
			if (!dev.SetFeatureReport(req))
			{
				throw new HidDeviceException($"SetProperty({prop}: HidD_SetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			byte[] featureReport = dev.GetFeatureReport(0);
			if (featureReport == null)
			{
				throw new HidDeviceException($"SetProperty({prop}): HidD_GetFeature failed!", DeviceDriverHelper.GetExceptionForLastError());
			}
			ResultCode resultCode = (ResultCode)featureReport[1];
			if (resultCode != ResultCode.Success)
			{
				throw new HidDeviceException($"SetProperty({prop}): Reader reported status {resultCode}");
			}
		}

		private void InitCache()
		{
			// Sized 17, so every PropertyCode value (0 to 13) indexes in range.
			_strcache = new string[17];
			_bytecache = new byte?[17];
		}

		public static bool IsVolatileProperty(PropertyCode pc)
		{
			// CardInserted can change on the device at any time, so the getters always re-read it
			// instead of trusting the cache.
			return pc == PropertyCode.CardInserted;
		}

		public string GetStringProperty(PropertyCode prop)
		{
			return GetStringProperty(prop, refresh: false);
		}

		public string GetStringProperty(PropertyCode prop, bool refresh)
		{
			// Reads from the device when a refresh is asked for, when the property is volatile, or
			// on first use; later calls return the cached ASCII string.
			if (refresh || IsVolatileProperty(prop) || _strcache[(int)prop] == null)
			{
				byte[] bytes = RawGetProperty(prop);
				_strcache[(int)prop] = Encoding.ASCII.GetString(bytes);
			}
			return _strcache[(int)prop];
		}

		public void SetStringProperty(PropertyCode prop, string value)
		{
			// Invalidates the entry before writing, so a failed write cannot leave a stale cached
			// value; the next get re-reads the device.
			_strcache[(int)prop] = null;
			byte[] bytes = Encoding.ASCII.GetBytes(value);
			RawSetProperty(prop, bytes);
		}

		public byte GetByteProperty(PropertyCode prop)
		{
			return GetByteProperty(prop, refresh: false);
		}

		public byte GetByteProperty(PropertyCode prop, bool refresh)
		{
			if (refresh || IsVolatileProperty(prop) || !_bytecache[(int)prop].HasValue)
			{
				byte[] propertyValue = RawGetProperty(prop);
				// Only the first byte of the returned value is kept.
				_bytecache[(int)prop] = propertyValue[0];
			}
			return _bytecache[(int)prop].Value;
		}

		public void SetByteProperty(PropertyCode prop, byte value)
		{
			_bytecache[(int)prop] = null;
			RawSetProperty(prop, value);
		}

		public TrackConfig GetTrackConfig()
		{
			return new TrackConfig(GetByteProperty(PropertyCode.TrackIdEnable));
		}

		public void SetTrackConfig(TrackConfig cfg)
		{
			SetByteProperty(PropertyCode.TrackIdEnable, cfg.RawData);
		}

		public override string GetSerialNumber()
		{
			return GetStringProperty(PropertyCode.SerialNumber);
		}

		public void SetSerialNumber(string sernum)
		{
			SetStringProperty(PropertyCode.SerialNumber, sernum);
		}

		public string ProbeProperties()
		{
			StringWriter stringWriter = new StringWriter();
			stringWriter.WriteLine("USB ID: Mfg={0}, Prod={1}, Sernum={2}", dev.GetManufacturerName(), dev.GetProductName(), dev.GetSerialNumber());
			// Tries every raw property byte from 0 to 255 and writes values as lowercase,
			// space-separated hex such as "0a 1f". Properties the reader rejects with BadParameter
			// are left out; any other error message is written in place of the value.
			for (int i = 0; i < 256; i++)
			{
				string value;
				try
				{
					value = BitConverter.ToString(RawGetProperty((byte)i)).Replace('-', ' ').ToLowerInvariant();
				}
				catch (Exception ex)
				{
					if (ex.Message.Contains("BadParameter"))
					{
						continue;
					}
					value = ex.Message;
				}
				stringWriter.WriteLine("Property 0x{0:x2}: {1}", i, value);
			}
			return stringWriter.ToString();
		}

		/// <summary>
		/// Lists only the properties this model supports and reads them through the caches, so
		/// repeated calls query the device again only after an invalidation.
		/// </summary>
		public string DescribeConfiguration()
		{
			StringWriter stringWriter = new StringWriter();
			stringWriter.WriteLine("USB ID: Mfg={0}, Prod={1}, Sernum={2}", dev.GetManufacturerName(), dev.GetProductName(), dev.GetSerialNumber());
			stringWriter.WriteLine("SoftwareId: {0}", GetStringProperty(PropertyCode.SoftwareId));
			if (IsPropertySupported(PropertyCode.SerialNumber))
			{
				stringWriter.WriteLine("SerialNumber: {0}", GetStringProperty(PropertyCode.SerialNumber));
			}
			if (IsPropertySupported(PropertyCode.PollingInterval))
			{
				stringWriter.WriteLine("PollingInterval: {0}", GetByteProperty(PropertyCode.PollingInterval));
			}
			if (IsPropertySupported(PropertyCode.MaxPacketSize))
			{
				stringWriter.WriteLine("MaxPacketSize: {0}", GetByteProperty(PropertyCode.MaxPacketSize));
			}
			if (IsPropertySupported(PropertyCode.TrackIdEnable))
			{
				stringWriter.WriteLine("TrackIdEnable: {0}", GetTrackConfig());
			}
			if (IsPropertySupported(PropertyCode.InterfaceType))
			{
				stringWriter.WriteLine("InterfaceType: {0}", (InterfaceType)GetByteProperty(PropertyCode.InterfaceType));
			}
			return stringWriter.ToString();
		}

		/// <summary>
		/// Starts one asynchronous input-report read into a fresh buffer. A synchronous completion
		/// is handled at once on this thread; otherwise the completion is queued on the thread pool
		/// with no timeout (-1) and runs once.
		/// </summary>
		private void StartStripeRead()
		{
			byte[] buffer = new byte[dev.InputReportByteLength];
			StripeReadAsyncState asyncState = new StripeReadAsyncState(dev, buffer);
			IAsyncResult asyncResult = stripeReadAsyncResult = dev.BeginReadInputReport(buffer, 0, buffer.Length, null, asyncState);
			if (asyncResult.CompletedSynchronously)
			{
				StripeReadCompleted(asyncResult, timedOut: false);
			}
			else
			{
				ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, StripeReadCompleted, asyncResult, -1, executeOnlyOnce: true);
			}
		}

		/// <summary>
		/// Ends the read and parses the report only if no timeout was reported and bytes arrived.
		/// Any exception while ending or parsing is swallowed so the loop keeps going, and a new
		/// read is started as long as dev is still set.
		/// </summary>
		private void StripeReadCompleted(object _asyncResult, bool timedOut)
		{
			stripeReadAsyncResult = null;
			IAsyncResult asyncResult = (IAsyncResult)_asyncResult;
			StripeReadAsyncState stripeReadAsyncState = (StripeReadAsyncState)asyncResult.AsyncState;
			try
			{
				if (!timedOut && stripeReadAsyncState.Dev.EndReadInputReport(asyncResult) > 0)
				{
					ProcessInputReport(stripeReadAsyncState.Buffer);
				}
			}
			catch
			{
			}
			if (dev != null)
			{
				StartStripeRead();
			}
		}

		/// <summary>
		/// Fixed report layout: the raw data is the 334 bytes from offset 4. Track 1's length is at
		/// byte 4 with its text from byte 8; track 2's length is at byte 5 with its text from byte
		/// 118. A zero length leaves that track unset.
		/// </summary>
		private void ProcessInputReport(byte[] data)
		{
			CardSwipedEventFields fields = new CardSwipedEventFields();
			fields.RawData = new ArraySegment<byte>(data, 4, 334);
			Encoding ascii = Encoding.ASCII;
			if (data[Track1LengthOffset] > 0)
			{
				fields.Track1 = ascii.GetString(data, 8, data[Track1LengthOffset]);
			}
			if (data[Track2LengthOffset] > 0)
			{
				fields.Track2 = ascii.GetString(data, 118, data[Track2LengthOffset]);
			}
			CardSwipedEventArgs cardSwipedEventArgs = new CardSwipedEventArgs(fields);
			// Reports of at least 339 bytes carry a flag in bit 0 of byte 338. If it is set, only
			// CardInserted is raised; if clear, CardRemoved and then CardSwiped. Shorter reports
			// raise inserted, swiped and removed together.
			if (data.Length >= 339)
			{
				if ((data[338] & 1) != 0)
				{
					OnCardInserted(cardSwipedEventArgs);
				}
				else
				{
					OnCardRemoved(cardSwipedEventArgs);
					OnCardSwiped(cardSwipedEventArgs);
				}
			}
			else
			{
				OnCardInserted(cardSwipedEventArgs);
				OnCardSwiped(cardSwipedEventArgs);
				OnCardRemoved(cardSwipedEventArgs);
			}
		}

		public MagtekReader(IHidDevice rdrdev)
			: base(rdrdev, null)
		{
			// The caches must exist before any property getter runs, and the read loop starts
			// last, after devparam has been chosen.
			InitCache();
			int key = ((ushort)rdrdev.VendorId << 16) | (ushort)rdrdev.ProductId;
			if (!ParamsTable.TryGetValue(key, out devparam))
			{
				devparam = UnknownParams;
			}
			StartStripeRead();
		}
	}
}
