/*
 * Discovers card-reader devices, builds a driver for each one and attaches it to a numbered lane,
 * while also keeping a map of settings keyed by atoms from the global atom table. Discovery runs
 * either as a FindDevice pass over the registered enumerators or as an enumerator calling back
 * through its EnumeratorEntry. Both paths reserve the device path in the connection tracker, then
 * ask the driver factories for a factory method, build the driver and hand it to
 * AttachToMsrDevice, which picks a lane and attaches the driver. Any attempt that is abandoned
 * releases the tracker entry and disposes the opened device. Discovery and attachment run under
 * syncRoot, which is taken before the enumerator list lock and the per-entry locks, while lanes,
 * factories and settings each have their own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MsrLib.Logging;
using System.Threading;
using MsrLib.InternalUtil;

namespace MsrLib
{
	public class MsrLibKernelImpl : IMsrLibKernel
	{
		#region ATOM HANDLING
		/// <summary>
		/// Every instance reads the same static table, so atoms and their names are shared across
		/// kernels, including any created beside Instance.
		/// </summary>
		public AtomTable AtomTable { get { return MsrLibAtomTable.GlobalAtomTable; } }

		public virtual Atom AddAtom(String s)
		{
			return AtomTable.AddAtom(s);
		}

		public virtual Atom CopyAtom(Atom a)
		{
			return AtomTable.CopyAtom(a);
		}

		public virtual bool DeleteAtom(Atom a)
		{
			return AtomTable.DeleteAtom(a);
		}

		public virtual Atom FindAtom(String s)
		{
			return AtomTable.FindAtom(s);
		}

		public virtual String GetAtomName(Atom a)
		{
			return AtomTable.GetAtomName(a);
		}
		#endregion

		#region SETTINGS HANDLING
		/// <summary>
		/// Settings are never stored with a null value, because a null passed to ChangeSetting
		/// removes the key. Each key added here is paired with a CopyAtom call, and each removal
		/// with a DeleteAtom call.
		/// </summary>
		private Dictionary<Atom, Object> _currentSettings = new Dictionary<Atom, object>(Atom.EqualityComparer);

		public Dictionary<Atom, Object> GetSettings()
		{
			Dictionary<Atom, Object> result;
			lock (_currentSettings)
			{
				// The copy is taken under the lock, so callers can enumerate or change it without
				// blocking or racing ChangeSetting.
				result = new Dictionary<Atom, object>(_currentSettings, Atom.EqualityComparer);
			}
			return result;
		}

		public Dictionary<String, Object> GetNamedSettings()
		{
			// Count is read outside the lock and only sets the starting capacity; the entries
			// themselves are copied under the lock below.
			var result = new Dictionary<string, object>(_currentSettings.Count, AtomTable.Comparer);
			lock (_currentSettings)
			{
				foreach (var kvp in _currentSettings)
				{
					result.Add(GetAtomName(kvp.Key), kvp.Value);
				}
			}
			return result;
		}

		public event SettingChangedCallback SettingChanged
		{
			add { lock (this) { sccb += value; } }
			remove { lock (this) { sccb -= value; } }
		}
		private SettingChangedCallback sccb;
		private void OnSettingChanged(Atom setting, Object newValue)
		{
			// Copying the delegate to a local means a handler removed on another thread between
			// the null check and the call cannot cause a null invocation.
			SettingChangedCallback scc = sccb;
			if (scc != null) scc(setting, newValue);
		}

		public Object GetSetting(String name)
		{
			// FindAtom only looks the name up, so a name that was never set returns null here
			// instead of creating an atom.
			Atom a = FindAtom(name);
			if (a.IsNull) return null;
			return GetSetting(a);
		}

		public Object GetSetting(Atom atom)
		{
			Object result;
			lock (_currentSettings)
			{
				_currentSettings.TryGetValue(atom, out result);
			}
			return result;
		}

		/// <summary>
		/// Handlers run while _currentSettings is locked, so other threads that read or change
		/// settings wait until every handler returns.
		/// </summary>
		public void ChangeSetting(Atom settingAtom, Object newValue)
		{
			lock (_currentSettings)
			{
				Object existing;
				if (_currentSettings.TryGetValue(settingAtom, out existing))
				{
					// Setting already has a value
					if (existing.Equals(newValue)) return; // No change
					if (newValue == null)
					{
						_currentSettings.Remove(settingAtom);
						DeleteAtom(settingAtom);
					}
					else
					{
						_currentSettings[settingAtom] = newValue;
					}
				}
				else
				{
					// Setting doesn't have an existing value
					if (newValue == null) return; // Nothing has changed
					// The dictionary takes its own atom reference here, balancing the DeleteAtom
					// made when the key is later removed.
					CopyAtom(settingAtom);
					_currentSettings[settingAtom] = newValue;
				}
				OnSettingChanged(settingAtom, newValue);
			}
		}

		public void ChangeSetting(String name, Object newValue)
		{
			Atom settingAtom = Atom.Null;
			try
			{
				// The atom from AddAtom is released in finally whether or not the change succeeds;
				// a newly stored key holds the extra reference taken by CopyAtom.
				settingAtom = AddAtom(name);
				ChangeSetting(settingAtom, newValue);
			}
			finally
			{
				DeleteAtom(settingAtom);
			}
		}

		#endregion

		#region STATIC METHODS

		public static string GetExceptionReport(System.Exception ex)
		{
			return InternalUtil.ExceptionFormatter.GetExceptionReport(ex);
		}

		#endregion

		#region Event routing from MsrDeviceLane
		internal void DeviceDetached(string devicePath)
		{
			// Releases the tracker entry for the path, so a later PrepareToAttach for the same
			// path can succeed.
			_deviceTracker.DeviceDetached(devicePath);
		}
		#endregion

		#region KERNEL GLOBAL LOCK
		// The syncRoot object is used for synchronizing global kernel operations, such as updating
		// the _lanes dictionary or processing detected device attachment requests.
		public Object SyncRoot { get { return syncRoot; } }

		private readonly Object syncRoot = new Object();
		#endregion

		#region LANE MANAGEMENT
		/// <summary>
		/// Sorts null lanes first, then orders by ascending LaneId; for example lanes 2, 0 and 1
		/// come back as 0, 1, 2.
		/// </summary>
		private static int CompareDeviceLanes(MsrDeviceLane a, MsrDeviceLane b)
		{
			if (a == b)
				return 0;
			if (a == null)
				return -1;
			if (b == null)
				return 1;
			return a.LaneId.CompareTo(b.LaneId);
		}

		public MsrDeviceLane PrimaryLane { get { return _primaryLane; } }
		public ILocalStorageService LocalStorageService { get { return _localStorageService; } set { _localStorageService = value; } }
		private MsrDeviceLane _primaryLane;
		private ILocalStorageService _localStorageService;

		public MsrDeviceLane[] GetAllLanes()
		{
			List<MsrDeviceLane> devs;
			lock (_lanes)
			{
				devs = new List<MsrDeviceLane>(_lanes.Values);
			}
			devs.Sort(CompareDeviceLanes);
			return devs.ToArray();
		}

		/// <summary>
		/// With create false a missing lane returns null. With create true the lane is built under
		/// the _lanes lock, and lane 0 also becomes the primary lane.
		/// </summary>
		public MsrDeviceLane GetLane(int laneId, bool create)
		{
			if (laneId < 0)
				throw new ArgumentException("Lane ID must be greater than or equal to zero", "lane");
			lock (_lanes)
			{
				MsrDeviceLane engine;
				// Both the lookup and the creation happen under one lock, so two callers asking
				// for the same new id get the same lane.
				if (_lanes.TryGetValue(laneId, out engine) == false && create)
				{
					_lanes[laneId] = engine = CreateLane(laneId);
					if (laneId == 0)
						_primaryLane = engine;
				}
				return engine;
			}
		}

		/// <summary>
		/// Returns the specified lane, and makes a best effort to search for a device if the lane is idle.
		/// </summary>
		/// <param name="laneId"></param>
		/// <returns></returns>
		public MsrDeviceLane GetLaneAndFindDevice(int laneId)
		{
			// When the lane does not exist yet, a full synchronous manual FindDevice pass runs for
			// that id, and the lookup is repeated. It can still return null if nothing was
			// attached.
			MsrDeviceLane lane = GetLane(laneId, false);
			if (lane == null)
			{
				FindDevice(laneId);
				lane = GetLane(laneId, false);
			}
			else
			{
				// This variant of FindDevice does not trigger the global handler
				// for idle but non-attached devices
				lane.FindDevice(true);
			}
			return lane;
		}

		private readonly Dictionary<int, MsrDeviceLane> _lanes = new Dictionary<int, MsrDeviceLane>();

		/// <summary>
		/// Called with _lanes locked. A LaneFactory that is unset or returns null falls back to a
		/// plain MsrDeviceLane, and LaneCreated is raised before the lane is stored.
		/// </summary>
		private MsrDeviceLane CreateLane(int laneId)
		{
			LogMessage(MsrLogLevel.Debug1, "Creating lane {0}", laneId);
			MsrDeviceLane lane = null;
			var p = new MsrDeviceLaneCreateParams(this, laneId, logShim);
			var factory = LaneFactory;
			if (factory != null)
			{
				lane = factory(p);
			}
			if (lane == null)
			{
				lane = new MsrDeviceLane(p);
			}
			var cb = LaneCreated;
			if (cb != null)
				cb(lane, EventArgs.Empty);
			return lane;
		}

		public event EventHandler LaneCreated;
		#endregion

		#region DEVICE CONNECTION TRACKING
		public bool AutoAttachNewDevices
		{
			get { return _autoAttachNewDevices; }
			set { _autoAttachNewDevices = value; }
		}
		private bool _autoAttachNewDevices = true;
		/// <summary>
		/// A false return from PrepareToAttach is treated as the path already being attached.
		/// DeviceDetached is called whenever an attempt is dropped, so the path can be tried again.
		/// </summary>
		private readonly DeviceConnectionTracker _deviceTracker = new DeviceConnectionTracker();
		#endregion

		#region DEVICE ATTACHMENT
		/// <summary>
		/// Lane ids below -1 are always refused. For -1, the request is refused when no lane
		/// selection callback is set and lane 0 already has a device, or when an automatic request
		/// arrives while AutoAttachNewDevices is off. For a specific id, a lane that does not exist
		/// accepts, and an existing lane decides for itself.
		/// </summary>
		private bool CanAttachDevice(int laneId, bool manual)
		{
			if (laneId < -1)
				return false; // We'll never attach to this lane
			else if (laneId == -1)
			{
				// Generic; see if this can handle more devices at all
				if (SingleDeviceMode && HasPrimaryDevice)
					return false;
				if (!manual && !AutoAttachNewDevices)
					return false;
				return true;
			}
			MsrDeviceLane lane = GetLane(laneId, false);
			if (lane == null)
			{
				// Lane doesn't exist, so obviously we can attach
				return true;
			}
			else
			{
				// Lane exists, so ask it
				return lane.CanAttachDevice(manual);
			}
		}
		#endregion

		#region Device Enumerator Management

		private readonly object enumerator_SyncRoot = new object();

		/// <summary>
		/// Registered enumerator instances
		/// </summary>
		private readonly List<EnumeratorEntry> enumerator_registrations = new List<EnumeratorEntry>();

		/// <summary>
		/// Passed to the enumerator as its callback object. It ties the enumerator to this kernel
		/// and to a lane restriction, where -1 means any lane.
		/// </summary>
		private class EnumeratorEntry : IEquatable<EnumeratorEntry>, IMsrDeviceEnumeratorCallbacks
		{
			public readonly MsrLibKernelImpl Owner;
			public readonly IMsrDeviceEnumerator Enumerator;
			public readonly int LaneRestriction;
			/// <summary>
			/// Set under the entry's lock when it is unregistered. FindDevice reads it under the
			/// same lock.
			/// </summary>
			public bool Disposed;

			public object SyncRoot { get { return this; } }

			public EnumeratorEntry(MsrLibKernelImpl owner, IMsrDeviceEnumerator enumerator, int laneRestriction)
			{
				Owner = owner;
				Enumerator = enumerator;
				LaneRestriction = laneRestriction;
			}

			public bool Equals(EnumeratorEntry other)
			{
				// Equality requires the same lane restriction, so UnregisterMsrDeviceEnumerator
				// only finds an entry when it is given the lane the enumerator was registered
				// with.
				return object.ReferenceEquals(Owner, other.Owner) && object.ReferenceEquals(Enumerator, other.Enumerator) && LaneRestriction == other.LaneRestriction;
			}

			public IMsrLogger Logger { get { return Owner.logShim; } }
			/// <summary>
			/// Always checked as an automatic request, so AutoAttachNewDevices applies to callbacks
			/// that arrive for any lane.
			/// </summary>
			public bool AcceptingNewDevices { get { return Owner.CanAttachDevice(LaneRestriction, false); } }
			/// <summary>
			/// The asynchronous form queues the attach and discards the result, which is always
			/// false on that path.
			/// </summary>
			public void DeviceAttached(EnumeratedDevice device) { Owner.DeviceAttached(this, device, false); }
			public bool DeviceAttachedSync(EnumeratedDevice device) { return Owner.DeviceAttached(this, device, true); }
		}

		public bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator)
		{
			return RegisterMsrDeviceEnumerator(enumerator, -1);
		}

		/// <summary>
		/// The duplicate check compares only the enumerator reference, so one enumerator cannot be
		/// registered for two lanes. For example, registering it for lane 2 and then for -1 returns
		/// false the second time.
		/// </summary>
		public bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator, int laneId)
		{
			if (enumerator == null) throw new ArgumentNullException("enumerator");
			lock (enumerator_SyncRoot)
			{
				if (IsEnumeratorRegistered(enumerator)) return false; // Already registered
				if (logShim.WillLog(MsrLogLevel.Verbose))
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("Registering enumerator ").Append(enumerator.ToString());
					sb.Append(" (");
					if (laneId == -1)
						sb.Append("any lane");
					else
						sb.Append("lane ").Append(laneId.ToString());
					sb.Append(')');
					LogMessage(MsrLogLevel.Verbose, sb.ToString());
				}
				EnumeratorEntry ee = new EnumeratorEntry(this, enumerator, laneId);
				// The callback object is set before Start, so the enumerator can report devices as
				// soon as it starts.
				enumerator.SetCallbackObject(ee);
				enumerator.Start();
				// New entries go to the front, so FindDevice queries the most recently registered
				// enumerator first.
				enumerator_registrations.Insert(0, ee);
			}
			return true;
		}

		public bool UnregisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator)
		{
			return UnregisterMsrDeviceEnumerator(enumerator, -1);
		}

		public bool UnregisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator, int laneId)
		{
			if (enumerator == null) throw new ArgumentNullException("enumerator");
			lock (enumerator_SyncRoot)
			{
				// A probe entry that is compared through Equals. Unregistering with the default -1
				// an enumerator that was registered for lane 2 finds no match and returns false.
				EnumeratorEntry e = new EnumeratorEntry(this, enumerator, laneId);
				int i = enumerator_registrations.IndexOf(e);
				if (i < 0)
					return false; // Not registered
				e = enumerator_registrations[i];
				// The registered entry is marked, so a FindDevice pass that copied it before this
				// skips it.
				lock (e.SyncRoot)
				{
					e.Disposed = true;
				}
				enumerator_registrations.RemoveAt(i);
				LogMessage(MsrLogLevel.Verbose, "Stopping device enumerator: {0}", enumerator);
				// Stop is called while enumerator_SyncRoot is still held.
				e.Enumerator.Stop();
				return true;
			}
		}

		private bool IsEnumeratorRegistered(IMsrDeviceEnumerator e)
		{
			foreach (var re in enumerator_registrations)
			{
				if (object.ReferenceEquals(re.Enumerator, e))
					return true;
			}
			return false;
		}

		#endregion

		#region Device Factory Management
		private List<IMsrDeviceFactory> factories = new List<IMsrDeviceFactory>();

		public bool RegisterMsrDeviceFactory(IMsrDeviceFactory factory)
		{
			if (factory == null) throw new ArgumentNullException("factory");
			lock (factories)
			{
				// Contains compares with the factory's Equals, so an equal factory is not added
				// twice. New factories are inserted at the front and are consulted first by
				// FindDeviceFactory.
				if (!factories.Contains(factory))
				{
					LogMessage(MsrLogLevel.Verbose, "Registering driver factory: {0}", factory.GetType().Name);
					factories.Insert(0, factory);
					return true;
				}
			}
			return false;
		}

		public bool UnregisterMsrDeviceFactory(IMsrDeviceFactory factory)
		{
			if (factory == null) throw new ArgumentNullException("factory");
			lock (factories)
			{
				bool result = factories.Remove(factory);
				if (result)
				{
					LogMessage(MsrLogLevel.Verbose, "Unregistered driver factory: {0}", factory.GetType().Name);
				}
				return result;
			}
		}
		#endregion

		#region FindDevice
		private MsrDeviceLaneFactory _msrDeviceLaneFactory;
		private LaneSelectionCallback laneSelectionCallback;

		/// <summary>
		/// Used to create MsrDeviceLane instances.
		/// </summary>
		/// <remarks>
		/// Use of a helper method to create MsrDeviceLane helps to reduce unnecessary dependencies
		/// and improve testing.
		/// </remarks>
		public MsrDeviceLaneFactory LaneFactory { get { return _msrDeviceLaneFactory; } set { _msrDeviceLaneFactory = value; } }

		/// <summary>
		/// Returns true if the primary lane has an attached device.
		/// </summary>
		public bool HasPrimaryDevice
		{
			get
			{
				var primary = PrimaryLane;
				if (primary == null)
					return false; // Primary lane is not open
				return primary.GetCurrentDevice() != null;
			}
		}

		/// <summary>
		/// With no lane selection callback, SelectLane always answers lane 0, and discovery stops
		/// after the first device is attached.
		/// </summary>
		public bool SingleDeviceMode { get { return laneSelectionCallback == null; } }

		/// <summary>
		/// Setting a callback also discards the ignored-device list, so devices rejected by an
		/// earlier callback are offered again.
		/// </summary>
		public LaneSelectionCallback LaneSelectionCallback { get { return laneSelectionCallback; } set { laneSelectionCallback = value; _ignoredDevices = new Dictionary<string, int>(); } }

		/// <summary>
		/// Lanes, factories and drivers receive logShim itself, so changing the target here also
		/// redirects their output.
		/// </summary>
		public IMsrLogger Logger { get { return logShim._logTarget; } set { logShim._logTarget = value; } }

		private void FindDeviceAsync()
		{
			// The WaitCallback state is null, so this runs as a manual search on any lane.
			ThreadPool.QueueUserWorkItem(FindDevice);
		}

		public void FindDeviceAsync(bool manual)
		{
			FindDeviceAsync(-1, manual);
		}

		public void FindDeviceAsync(int laneId, bool manual)
		{
			// This check runs on the caller's thread to skip queuing work that would be refused.
			// FindDevice repeats it under syncRoot, because state can change before the queued
			// item runs.
			if (!CanAttachDevice(laneId, manual))
				return; // Don't even bother trying
			if (manual)
			{
				ThreadPool.QueueUserWorkItem(FindDevice, laneId);
			}
			else
			{
				ThreadPool.QueueUserWorkItem(FindDeviceAuto, laneId);
			}
		}

		// For compatibility with WaitCallback
		private void FindDevice(object _laneId)
		{
			int laneId;
			if (_laneId == null)
				laneId = -1;
			else
				laneId = (int)_laneId;
			try
			{
				// An exception on a thread-pool thread that is not caught ends the process, so
				// errors are logged here instead.
				FindDevice(laneId, true);
			}
			catch (System.Exception ex)
			{
				LogMessage(MsrLogLevel.Error, "Unhandled exception in FindDevice() call: {0}", ex);
			}
		}

		// For compatibility with WaitCallback
		private void FindDeviceAuto(object _laneId)
		{
			int laneId;
			if (_laneId == null)
				laneId = -1;
			else
				laneId = (int)_laneId;
			try
			{
				FindDevice(laneId, false);
			}
			catch (System.Exception ex)
			{
				LogMessage(MsrLogLevel.Error, "Unhandled exception in FindDevice() call: {0}", ex);
			}
		}

		public void FindDevice()
		{
			FindDevice(true);
		}

		public void FindDevice(int laneId)
		{
			FindDevice(laneId, true);
		}

		public void FindDevice(bool manual)
		{
			FindDevice(-1, manual);
		}

		/// <summary>
		/// -1 on either side matches anything. For example, restriction 3 with request -1 matches,
		/// while restriction 3 with request 2 is skipped.
		/// </summary>
		private static bool LaneIdFilterMatch(int a, int b)
		{
			if (a == -1 || b == -1)
				return true; // A value of -1 means no preference / generic, so it gets a pass
			return a == b;
		}

		public void FindDevice(int laneId, bool manual)
		{
			Dictionary<String, int> ignoredDevices;
			EnumeratorEntry[] ees;
			// The whole pass holds syncRoot, so passes never overlap each other or the attach
			// callbacks. The ignored list and the enumerator list are copied so the loop works on
			// a fixed view.
			lock (syncRoot)
			{
				if (!CanAttachDevice(laneId, manual))
					return; // Don't even bother trying
				ignoredDevices = new Dictionary<String, int>(_ignoredDevices);
				lock (enumerator_SyncRoot)
				{
					ees = enumerator_registrations.ToArray();
				}
				foreach (var ee in ees)
				{
					if (!LaneIdFilterMatch(ee.LaneRestriction, laneId))
						continue;
					// This is the same lock UnregisterMsrDeviceEnumerator takes, so an entry
					// removed after the array was copied is seen as Disposed and skipped.
					lock (ee)
					{
						if (ee.Disposed)
							continue;
						var enumerator = ee.Enumerator;
						try
						{
							// The device collection returned by the enumerator is disposed when
							// this entry is finished, including on the early return after an
							// attach.
							using (var devices = enumerator.FindDevices(manual))
							{
								if (devices == null)
									continue;
								foreach (var device in devices)
								{
									String path = device.DevicePath;
									if (ignoredDevices.ContainsKey(path))
									{
										LogMessage(MsrLogLevel.Debug4, "FindDevice: {0} is ignored", path);
										continue;
									}
									int existingLane;
									// Reserves the path for this attempt. Every failure after this
									// point goes through DestroyDeviceObject with the path, which
									// releases the reservation.
									if (!_deviceTracker.PrepareToAttach(path, out existingLane))
									{
										LogMessage(MsrLogLevel.Debug4, "FindDevice: {0} is already attached to lane {1}", path, existingLane);
										continue;
									}
									object openedDevice = null;
									try
									{
										openedDevice = device.OpenDevice();
										if (openedDevice == null)
										{
											LogMessage(MsrLogLevel.Warning, "Unable to open device: {0}", device);
										}
										else
										{
											bool attached = DeviceFound(ee, device);
											if (attached)
											{
												// Clearing the reference hands the opened device
												// over, so the finally block neither disposes it nor
												// releases the tracker entry.
												openedDevice = null;
												// If we're locked onto a specific lane, we can stop now
												if (laneId >= 0 || SingleDeviceMode)
													return;
											}
										}
									}
									catch (Exception ex)
									{
										object exl = ex;
										// Only the exact ApplicationException type is logged by
										// message alone; derived types and all other exceptions
										// are logged in full.
										if (ex.GetType() == typeof(ApplicationException))
											exl = ex.Message;
										LogMessage(MsrLogLevel.Error, "Error processing device {0}: {1}", device, exl);
									}
									finally
									{
										if (openedDevice != null)
											DestroyDeviceObject(openedDevice, path);
									}
								}
							}
						}
						catch (System.Exception ex)
						{
							LogMessage(MsrLogLevel.Error, "Error calling FindDevices() on {0}: {1}", enumerator, ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 when no callback is set. A negative answer from the callback makes
		/// AttachToMsrDevice ignore the device from then on.
		/// </summary>
		private int SelectLane(IMsrDeviceDriver msrdev, LaneSelectionData lsd)
		{
			LaneSelectionCallback lsc = laneSelectionCallback;
			if (lsc == null)
				return 0;
			return lsc(lsd);
		}

		private MsrDeviceFactoryMethod FindDeviceFactory(MsrDeviceCreateParams cp)
		{
			lock (factories)
			{
				// The list is ordered newest first, and the first non-null method wins. A factory
				// that throws is logged and the next one is tried.
				foreach (var factory in factories)
				{
					try
					{
						MsrDeviceFactoryMethod method = factory.GetFactoryMethod(cp, logShim);
						if (method != null)
							return method;
					}
					catch (Exception ex)
					{
						LogMessage(MsrLogLevel.Error, "Unhandled exception while invoking {0}.IsDeviceSupported: {1}", factory, ex);
					}
				}
			}
			return null;
		}

		private class AttachToDeviceParams
		{
			public readonly EnumeratorEntry entry;
			public readonly MsrDeviceCreateParams cp;

			public AttachToDeviceParams(EnumeratorEntry entry, MsrDeviceCreateParams cp)
			{
				this.entry = entry; this.cp = cp;
			}
		}

		private void AttachToDevice_AsyncInvoke(Object state)
		{
			if (state == null) throw new ArgumentNullException("state");
			AttachToDeviceParams a = (AttachToDeviceParams)state;
			AttachToDeviceSync(a);
		}

		/// <summary>
		/// On failure the device object in the create parameters is disposed and its path is
		/// released from the tracker. This is the cleanup for both the synchronous and asynchronous
		/// callback paths.
		/// </summary>
		private bool AttachToDeviceSync(AttachToDeviceParams adp)
		{
			if (!CreateAndAttachDevice(adp))
			{
				DestroyDeviceObject(adp.cp.Device, adp.cp.DevicePath);
				return false;
			}
			return true;
		}

		internal static void DestroyIfDisposable(object o)
		{
			if (o == null)
				return;
			var d = o as IDisposable;
			if (d != null)
				d.Dispose();
		}
		/// <summary>
		/// A null object is ignored entirely, including its path. Otherwise the path, when given,
		/// is released from the tracker before the object is disposed if it is IDisposable.
		/// </summary>
		internal void DestroyDeviceObject(object o, string devicePath)
		{
			if (o == null)
				return;
			if (devicePath != null)
				DeviceDetached(devicePath);
			DestroyIfDisposable(o);
		}

		/// <summary>
		/// Unlike AttachToDeviceSync, this does not clean up on failure; FindDevice's finally block
		/// disposes the opened device and releases the path.
		/// </summary>
		private bool AttachToDevice(AttachToDeviceParams adp)
		{
			return CreateAndAttachDevice(adp);
		}

		private void AttachToDeviceAsync(AttachToDeviceParams adp)
		{
			ThreadPool.QueueUserWorkItem(AttachToDevice_AsyncInvoke, adp);
		}

		private MsrDeviceCreateParams CreateCreateParams(EnumeratedDevice device)
		{
			var cp = new MsrDeviceCreateParams()
			{
				Kernel = this,
				Logger = logShim,
				DeviceInfo = device,
			};
			return cp;
		}

		/// <summary>
		/// The enumerator's device is disposed, with no tracker change, when the kernel is not
		/// accepting devices or the path is already tracked.
		/// </summary>
		private bool DeviceAttached(EnumeratorEntry entry, EnumeratedDevice device, bool synchronous)
		{
			lock (syncRoot)
			{
				if (!entry.AcceptingNewDevices)
				{
					// Never mind
					device.Dispose();
					return false;
				}
				int existingLane;
				if (!_deviceTracker.PrepareToAttach(device.DevicePath, out existingLane))
				{
					LogMessage(MsrLogLevel.Warning, "DeviceAttached: According to our records, device {0} is already attached to lane {1}", device.DevicePath, existingLane);
					device.Dispose();
					return false;
				}
				object openedDevice = null;
				try
				{
					openedDevice = device.OpenDevice();
					var cp = CreateCreateParams(device);
					cp.IsNewlyAttached = true;
					var adp = new AttachToDeviceParams(entry, cp);
					bool result;
					// In the asynchronous case the result is false even if the attach later
					// succeeds. The queued work needs syncRoot, so it cannot start until this
					// method releases it.
					if (synchronous)
					{
						result = AttachToDeviceSync(adp);
					}
					else
					{
						AttachToDeviceAsync(adp);
						result = false;
					}
					// Once handed off, the reference is cleared so the finally block does nothing.
					// If OpenDevice or building the parameters throws, the finally block releases
					// the path and disposes whatever was opened.
					openedDevice = null;
					return result;
				}
				finally
				{
					DestroyDeviceObject(openedDevice, device.DevicePath);
				}
			}
		}

		private bool DeviceFound(EnumeratorEntry entry, EnumeratedDevice device)
		{
			var cp = CreateCreateParams(device);
			return AttachToDevice(new AttachToDeviceParams(entry, cp));
		}

		private Dictionary<String, int> _ignoredDevices = new Dictionary<string, int>();
		#endregion

		#region Device Driver Instantiation

		private static String DescribeDevice(object dev)
		{
			return dev.ToString();
		}

		private bool CreateAndAttachDevice(AttachToDeviceParams adp)
		{
			var cp = adp.cp;
			// Taking syncRoot again is allowed while FindDevice already holds it, because Monitor
			// locks are reentrant on the same thread.
			lock (syncRoot)
			{
				if (logShim.WillLog(MsrLogLevel.Debug1))
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("AttachToReader: {0} - {1}", cp.DeviceInfo, cp.DeviceInfo.DevicePath);
					if (adp.entry.LaneRestriction >= 0)
						sb.AppendFormat(", forced lane {0}", adp.entry.LaneRestriction);
					LogMessage(MsrLogLevel.Debug1, sb.ToString());
				}

				// Check to see if a driver type is available for this session
				MsrDeviceFactoryMethod factoryMethod = FindDeviceFactory(cp);
				if (factoryMethod == null)
				{
					if (logShim.WillLog(MsrLogLevel.Debug1))
						LogMessage(MsrLogLevel.Debug1, "No factory accepted device: {0}", cp.DeviceInfo);
					return false;
				}

				cp.Logger = this.logShim;

				// Invoke double-dispatch creator
				IMsrDeviceDriver newdev;
				try
				{
					// A factory method that throws is treated the same as one that returns null,
					// and the attempt reports failure.
					newdev = factoryMethod(cp);
				}
				catch (Exception ex)
				{
					LogMessage(MsrLogLevel.Error, "Unhandled exception while creating POI driver instance ({0}): {1}", factoryMethod, ex);
					newdev = null;
				}
				if (newdev == null)
				{
					LogMessage(MsrLogLevel.Error, "{0} returned null", factoryMethod);
					return false;
				}

				IMsrDeviceEndpoint a;
				// The entry's restriction forces the lane when it is 0 or higher. Success means a
				// device instance was returned.
				return AttachToMsrDevice(adp.entry.LaneRestriction, newdev, cp, out a) != null;
			}
		}

		/// <summary>
		/// Skips the factory search and the tracker's PrepareToAttach, and sends the driver from
		/// the given factory method straight to AttachToMsrDevice. Exceptions from mockFactory
		/// reach the caller.
		/// </summary>
		internal IMsrDeviceInstance AttachToMockMsrDevice(int laneId, MsrDeviceFactoryMethod mockFactory, MsrDeviceProperties idparams, out IMsrDeviceEndpoint laneObject)
		{
			var d = new EnumeratedDevice(idparams, new Object());
			var cp = CreateCreateParams(d);
			var misr = mockFactory(cp);
			return AttachToMsrDevice(laneId, misr, cp, out laneObject);
		}

		private IMsrDeviceInstance AttachToMsrDevice(int laneRestriction, IMsrDeviceDriver newdev, MsrDeviceCreateParams cp, out IMsrDeviceEndpoint attachedLane)
		{
			IMsrDeviceInstance result = null;
			var lsd = new LaneSelectionData(cp.DeviceProperties);
			attachedLane = null;
			lock (syncRoot)
			{
				// Records which step was running, so the error log shows where an exception came
				// from.
				string stage = "???";
				try
				{
					stage = "PreInitialize";
					newdev.PreInitialize();
					stage = "GetIdentity";
					newdev.GetIdentity(cp.DeviceProperties);
					stage = "SelectLane";
					int lane = laneRestriction;
					if (laneRestriction < 0)
						lane = SelectLane(newdev, lsd);
					if (lane < 0)
					{
						// The path is recorded in the ignored list, so FindDevice passes skip it
						// until LaneSelectionCallback is assigned again. Returning null makes
						// callers release the tracker entry and dispose the device.
						LogMessage(MsrLogLevel.Verbose, "LaneSelectionCallback returned {0}; will ignore this device in the future", lane);
						_ignoredDevices[cp.DevicePath] = -1;
						return result;
					}
					stage = "GetLane";
					var engine = GetLane(lane, true);
					// The tracker records the lane before the lane attaches the driver.
					_deviceTracker.SetAttachedLane(cp.DevicePath, lane);
					result = engine.AttachToDevice(newdev, cp);
					if (result != null)
					{
						attachedLane = engine;
						// Clearing newdev marks success, so the finally block does not detach a
						// driver that now belongs to the lane.
						newdev = null;
					}
					else
					{
						engine.Logger.LogMessage(MsrLogLevel.Verbose, "Lane {0} AttachToDevice failed, discarding device", engine.LaneId);
					}
				}
				catch (Exception ex)
				{
					LogMessage(MsrLogLevel.Error, "Error attaching to MSR device [{1}]: {0}", ex, stage);
				}
				finally
				{
					// On a refused lane, a failed attach or an exception, the driver is detached
					// and AttachCanceledEvent is raised on the selection data. This lets whoever
					// chose the lane undo that choice.
					if (newdev != null)
					{
						newdev.Detach();
						var h = lsd.AttachCanceledEvent;
						if (h != null)
							h(lsd, EventArgs.Empty);
					}
				}
			}
			return result;
		}

		#endregion

		#region Automatic output helpers

		private void RaiseEvent(EventHandler eh)
		{
			if (eh != null)
				eh(this, EventArgs.Empty);
		}

		#region LOGMESSAGE

		private readonly LogShim logShim = new LogShim();

		/// <summary>
		/// WillLog is checked first, so no formatting work is done for levels that are turned off.
		/// </summary>
		private void LogMessage(MsrLogLevel level, string message)
		{
			if (logShim.WillLog(level))
				logShim.LogMessage(level, message);
		}

		private void LogMessage(MsrLogLevel level, string format, params object[] args)
		{
			if (logShim.WillLog(level))
				logShim.LogMessage(level, format, args);
		}

		#endregion

		#endregion

		#region Initialization and Construction

		/// <summary>
		/// The constructor is public, so other kernels can exist. They still share the global atom
		/// table, but each has its own lanes, settings and registrations.
		/// </summary>
		public static readonly MsrLibKernelImpl Instance = new MsrLibKernelImpl();
		public MsrLibKernelImpl()
		{
		}

		public void Initialize()
		{
		}

		/// <summary>
		/// Factories and enumerators are copied before unregistering because each call removes an
		/// item from the live list. Enumerators are unregistered with their own lane restriction so
		/// the equality match succeeds. Each lane's device is then detached before the lane map is
		/// cleared.
		/// </summary>
		public void Uninitialize()
		{
			foreach (IMsrDeviceFactory factory in new List<IMsrDeviceFactory>(this.factories))
				UnregisterMsrDeviceFactory(factory);
			foreach (EnumeratorEntry entry in new List<EnumeratorEntry>(this.enumerator_registrations))
				UnregisterMsrDeviceEnumerator(entry.Enumerator, entry.LaneRestriction);
			foreach (var engine in GetAllLanes())
				engine.DetachDevice();
			_lanes.Clear();
		}

		/// <summary>
		/// The setter casts, so a HostSupportFactory that is not a HostSupportFactoryInternal
		/// throws InvalidCastException, while null is stored as is.
		/// </summary>
		public HostSupportFactory HostSupportFactory { get { return _hostSupportFactory; } set { _hostSupportFactory = (HostSupportFactoryInternal)value; } }
		internal HostSupportFactoryInternal HostSupportFactoryInternal { get { return _hostSupportFactory; } set { _hostSupportFactory = value; } }

		private HostSupportFactoryInternal _hostSupportFactory;
		#endregion
	}
}
