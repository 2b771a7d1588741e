/*
 * Tracks which device paths a lane has claimed, ignoring case, under one lock. PrepareToAttach
 * reserves a free path with placeholder -1, SetAttachedLane records the real lane, and
 * DeviceDetached frees the path.
 */
using System;
using System.Collections.Generic;

namespace MsrLib
{
	internal class DeviceConnectionTracker
	{
		private readonly Dictionary<string, int> _usedDevicePaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public bool PrepareToAttach(string devicePath, out int currentLane)
		{
			lock (this._usedDevicePaths)
			{
				// For a path already in use this returns false with its lane, which is -1 while
				// another attach sits between reserving and SetAttachedLane.
				if (_usedDevicePaths.TryGetValue(devicePath, out currentLane))
				{
					return false;
				}
				else
				{
					currentLane = 0;
					_usedDevicePaths[devicePath] = -1;
					return true;
				}
			}
		}

		public void SetAttachedLane(string devicePath, int laneId)
		{
			lock (this._usedDevicePaths)
			{
				// Existing entry can't be missing
				_usedDevicePaths[devicePath] = laneId;
			}
		}

		public void DeviceDetached(string devicePath)
		{
			lock (this._usedDevicePaths)
			{
				_usedDevicePaths.Remove(devicePath);
			}
		}
	}
}
