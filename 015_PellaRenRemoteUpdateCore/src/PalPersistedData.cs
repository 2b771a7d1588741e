/*
 * Wraps a hierarchical persisted-data store and exposes three string settings, each read and
 * written under a fixed key name. It also hands out the package-update lock from PalRegistry,
 * whatever store is wrapped. Export walks the store's children recursively into ExpandoObjects and
 * serializes them as indented JSON, with nested "key", "values" and "keys" members.
 */
using System.Collections.Generic;
using System.Dynamic;
using PellaRen.Common.PersistedData;
using Atlas.PalEngine;
using PellaRen.RemoteUpdateCore.Configuration;
using System;

namespace PellaRen.RemoteUpdateCore
{
    public class PalPersistedData : IPalPersistedData
    {
        private readonly IHierarchicalPersistedData _palPersistedData;

        public PalPersistedData(IHierarchicalPersistedData palPersistedData)
        {
            _palPersistedData = palPersistedData;
        }

        public string DeviceProfileDirectory
        {
            get
            {
                return _palPersistedData.GetValueAsString("DeviceProfileDirectory");
            }
            set
            {
                _palPersistedData.SetValue("DeviceProfileDirectory", value);
            }
        }

        public string PackageUpdateStatus
        {
            get
            {
                return _palPersistedData.GetValueAsString("PackageUpdateStatus");
            }
            set
            {
                _palPersistedData.SetValue("PackageUpdateStatus", value);
            }
        }

        public string PackageUpdateTimestamp
        {
            get
            {
                return _palPersistedData.GetValueAsString("PackageUpdateTimestamp");
            }
            set
            {
                _palPersistedData.SetValue("PackageUpdateTimestamp", value);
            }
        }

        public IDisposable AcquireLock(int timeoutInMilliseconds)
        {
            // The lock comes from a shared static in PalRegistry, not from the wrapped store, so
            // every instance contends for the same lock.
            return PalRegistry.PackageUpdateLock.AcquireLock(timeoutInMilliseconds);
        }

        public string Export()
        {
            var exData = new ExpandoObject();

            // A null store or a store with no children exports as an empty object "{}". Values
            // stored directly on the root are not exported; only its children and their subtrees
            // are.
            if (_palPersistedData != null)
            {
                // A single top-level child is written into the object itself; several children are
                // each written into their own object under "keys".
                var children = new List<ExpandoObject>();
                foreach (IHierarchicalPersistedData key in _palPersistedData.GetChildren())
                {
                    var child = new ExpandoObject();
                    GetRegistryKey(child, key);
                    children.Add(child);
                }

                if (children.Count == 1)
                {
                    // For example, one child at path P holding Status=ok exports as
                    // {"key":"P","values":[{"name":"Status","value":"ok"}],"keys":[]}.
                    exData = children[0];
                }
                else if (children.Count > 1)
                {
                    // The object is treated as dynamic so that a "keys" member can be added to the
                    // ExpandoObject at run time.
                    dynamic root = exData;
                    root.keys = children;
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(exData, Newtonsoft.Json.Formatting.Indented);
        }

        private static void GetRegistryKey(ExpandoObject exData, IHierarchicalPersistedData key)
        {
            // Fills the given object in place; recursion depth equals the depth of the tree below
            // the key, and values keep the order GetValues yields.
            dynamic currentKey = exData;
            currentKey.key = key.Path;

            currentKey.values = new List<ExpandoObject>();
            currentKey.keys = new List<ExpandoObject>();

            foreach (KeyValuePair<string, object> kvp in key.GetValues())
            {
                dynamic value = new ExpandoObject();
                value.name = kvp.Key;
                value.value = kvp.Value;
                currentKey.values.Add(value);
            }

            foreach (IHierarchicalPersistedData k in key.GetChildren())
            {
                dynamic value = new ExpandoObject();
                GetRegistryKey(value, k);
                currentKey.keys.Add(value);
            }
        }
    }
}
