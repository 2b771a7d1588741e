/*
 * Reads the lane configuration XML that sits next to the application and walks its lanes, handing
 * each lane that passes filtering to a setup callback supplied by the caller. The constructor
 * reads legacy boolean settings once and turns them into a flag set. Those flags widen or narrow
 * which network and Bluetooth lanes are processed, and decide whether network devices should be
 * pinged. Composite lanes are also registered in DispatchableLaneCollection, replacing any earlier
 * entry with the same id, and their sub-lanes are then filtered the same way.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Xml.Serialization;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor {
	// manages accessing LaneConfig.XML and filtering devices based on config file and supplied flags
	class LaneConfigManager {
		/// <summary>
		/// Each value is a separate bit, so the results for both legacy settings can be ORed
		/// together, and None adds nothing when a setting is absent.
		/// </summary>
		[Flags]
		enum LaneConfigCompatOptions {
			None = 0,
			ProcessAllNetworkDevices = 1 << 1,
			IgnoreAllNetworkDevices = 1 << 2,
			ProcessAllBluetoothDevices = 1 << 3,
			IgnoreAllBluetoothDevices = 1 << 4,
			PingNetworkDevices = 1 << 5,
			ProcessAllLanes = 1 << 6
		}

		private readonly ConfigHelper _cfg;
		private readonly WelsaLorLogger _logger;

		private LaneConfigCompatOptions _compatOptions;

		#region Deprecated Config Settings

		private const string OldNetworkDeviceSettingKey = "useIPDevices";
		private const string OldBluetoothDeviceSettingKey = "useBluetoothDevices";

		#endregion

		public LaneConfigManager(ConfigHelper cfg, WelsaLorLogger logger) {
			_cfg = cfg;
			_logger = logger;

			// This is computed once, so later changes to the legacy settings are not seen by this
			// instance.
			_compatOptions = GetCompatOptions();
		}

		/// <summary>
		/// Returns null when the file is missing (logging a warning only if asked) or when it
		/// parses to no lanes; read or parse failures are rethrown wrapped with the file path.
		/// </summary>
		public LaneConfigMap ReadLaneConfigMap(bool warnIfNotFound) {
			string laneConfigSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");
			if (!File.Exists(laneConfigSource)) {
				if (warnIfNotFound) {
					_logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, $"Cannot find {laneConfigSource}");
				}
				return null;
			}

			try {
				var serializer = new XmlSerializer(typeof(LaneConfigMap));
				using (var stream = new FileStream(laneConfigSource, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
					var map = (LaneConfigMap)serializer.Deserialize(stream);
					if (map == null || map.Lanes == null || map.Lanes.Length == 0) {
						return null;
					}
					return map;
				}
			} catch (Exception ex) {
				throw new Exception("Error processing " + laneConfigSource, ex);
			}
		}

		/// <summary>
		/// A null setting means the key is absent and yields None; otherwise true or false picks
		/// one of the two flag sets and logs the value.
		/// </summary>
		private LaneConfigCompatOptions GetBTNetCompatOptions(string key, LaneConfigCompatOptions ifTrue, LaneConfigCompatOptions ifFalse) {
			var val = _cfg.GetBoolSetting(key);
			if (val != null) {
				this._logger.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Enabling compatibility mode for legacy config setting {0} = {1}", new object[] { key, val.Value ? "true" : "false" });
				return val.Value ? ifTrue : ifFalse;
			} else {
				return LaneConfigCompatOptions.None;
			}
		}

		private LaneConfigCompatOptions GetCompatOptions() {
			// For example, useIPDevices=true with useBluetoothDevices absent gives
			// ProcessAllNetworkDevices, PingNetworkDevices and ProcessAllLanes.
			return LaneConfigCompatOptions.None |
				GetBTNetCompatOptions(OldNetworkDeviceSettingKey, LaneConfigCompatOptions.ProcessAllNetworkDevices | LaneConfigCompatOptions.PingNetworkDevices | LaneConfigCompatOptions.ProcessAllLanes, LaneConfigCompatOptions.IgnoreAllNetworkDevices) |
				GetBTNetCompatOptions(OldBluetoothDeviceSettingKey, LaneConfigCompatOptions.ProcessAllBluetoothDevices | LaneConfigCompatOptions.ProcessAllLanes, LaneConfigCompatOptions.IgnoreAllBluetoothDevices)
				;
		}

		public bool PingNetworkDevices => _compatOptions.HasFlag(LaneConfigCompatOptions.PingNetworkDevices);

		/// <summary>
		/// Sends one echo with a 32-byte ASCII payload and DontFragment set, waits up to 120 ms,
		/// and returns the reply status, so a timeout comes back as a status value.
		/// </summary>
		public static IPStatus PingDevice(IPAddress addr) {
			using (var iPing = new Ping()) {
				PingOptions elpOptions = new PingOptions();
				elpOptions.DontFragment = true;
				string data = "11111111111111111111111111111111";
				byte[] buffer = Encoding.ASCII.GetBytes(data);
				int timeout = 120; // Timeout 120 mS

				var reply = iPing.Send(addr, timeout, buffer, elpOptions);
				return reply.Status;
			}
		}

		public void ProcessLaneConfig(bool multiLane, LaneConfigMap map, Action<LaneConfig> setupCallback) {
			var coOptions = _compatOptions;

			this._logger.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "LaneConfig.xml compatibility flags: {0}", coOptions);

			if (map == null || map.Lanes == null || map.Lanes.Length == 0) {
				return;
			}

			// In single-lane mode, lanes with a positive id are skipped unless the legacy
			// ProcessAllLanes flag is set.
			bool ignoreLane = !multiLane;

			if (coOptions.HasFlag(LaneConfigCompatOptions.ProcessAllLanes)) {
				ignoreLane = false;
			}

			bool ignoreEnumerator(LaneEnumeratorType enumerator) {
				switch (enumerator) {
					case LaneEnumeratorType.tcp:
						return coOptions.HasFlag(LaneConfigCompatOptions.IgnoreAllNetworkDevices);
					case LaneEnumeratorType.bt:
						return coOptions.HasFlag(LaneConfigCompatOptions.IgnoreAllBluetoothDevices);
					default:
						return false;
				}
			}

			// A lane reaches the callback when its id is 0 or below, when multi-lane mode is on,
			// or when a legacy flag forces all devices of its transport. For example, in
			// single-lane mode with only useBluetoothDevices=true, a tcp lane with id 3 passes
			// ignoreLane but gets no callback.
			bool processAllDevices(int laneId, LaneEnumeratorType enumerator) {
				return laneId <= 0 || multiLane || (enumerator == LaneEnumeratorType.tcp && coOptions.HasFlag(LaneConfigCompatOptions.ProcessAllNetworkDevices)) || (enumerator == LaneEnumeratorType.bt && coOptions.HasFlag(LaneConfigCompatOptions.ProcessAllBluetoothDevices));
			}

			foreach (var lane in map.Lanes) {
				// In single-lane mode only lanes without a WorkstationId are taken.
				if (!multiLane && lane.WorkstationId != null) {
					continue;
				}
				if (lane.LaneId > 0 && ignoreLane) {
					continue;
				}

				var enumType = lane.ResolveEnumeratorType();

				if (ignoreEnumerator(enumType)) {
					continue;
				}

				if (processAllDevices(lane.LaneId, enumType)) {
					setupCallback(lane);
				}

				// The composite is registered even when processAllDevices kept the callback from
				// running for it.
				if (lane is CompositeLaneConfig) {
					var clane = (CompositeLaneConfig)lane;
					var oldCLane = DispatchableLaneCollection.GetLane(clane.LaneId);

					if (oldCLane != null) {
						DispatchableLaneCollection.RemoveLane(oldCLane);
					}

					DispatchableLaneCollection.AddLane(new CompositeLane(clane, this._logger));

					// Sub-lanes bypass the ignoreLane check, so only WorkstationId, enumerator
					// type and processAllDevices filter them.
					foreach (var subLane in clane.Lanes) {
						if (!multiLane && subLane.WorkstationId != null) {
							continue;
						}

						enumType = subLane.ResolveEnumeratorType();

						if (ignoreEnumerator(enumType)) {
							continue;
						}

						if (processAllDevices(subLane.LaneId, enumType)) {
							setupCallback(subLane);
						}
					}

					continue;
				}
			}
		}
	}
}
