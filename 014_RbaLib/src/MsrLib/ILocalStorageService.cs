/*
 * Contract for saving and loading string key/value settings in two scopes: per device lane and per
 * device id. Each scope has a get-all call, a get-by-keys call and a store call, and OpenFile
 * returns a stream built from a parameters object.
 */
using System;
using System.Collections.Generic;

namespace MsrLib {

    public interface ILocalStorageService
    {
        KeyValuePair<String, String>[] GetAllLaneConfigSettings(MsrDeviceLane lane);
        KeyValuePair<String, String>[] GetLaneConfigSettings(MsrDeviceLane lane, String[] settingKeys);

        void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<String, String>[] settings);

        KeyValuePair<String, String>[] GetAllDeviceConfigSettings(String deviceId);
        KeyValuePair<String, String>[] GetDeviceConfigSettings(String deviceId, String[] settingKeys);

        void StoreDeviceConfigSettings(String deviceId, KeyValuePair<String, String>[] settings);

        System.IO.Stream OpenFile(OpenFileParameters parameters);

    }

}
