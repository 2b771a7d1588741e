/*
 * Holds the version details a card reader reports: hardware type, boot and control file versions,
 * lists of user and parameter file versions, and several version and identity strings. Instances
 * come either from Json.NET, which fills the private fields through their JsonProperty attributes,
 * or from the nested Builder, which fills a working instance and copies it on build().
 * getFileVersionInfoFor finds the reader's entry matching a given file by name, which
 * MelmeLor.isUpdateRequired uses to compare against UNS contents. Setters are private, so once
 * built the object changes only through the lists its getters return.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace melmelor
{
   public class ReaderVersionInfo
    {
        private const long serialVersionUID = 1L;
    
        /// <summary>
        /// Mapped to the JSON key "hardware_type"; the other fields give no name and map under
        /// their own field names.
        /// </summary>
        [JsonProperty("hardware_type")]
        private string hardwareType;
        /// <summary>
        /// Starts as an empty FileVersionInfo, and both lists start empty, so JSON lacking these
        /// keys leaves those defaults rather than null.
        /// </summary>
        [JsonProperty]
        private FileVersionInfo boot_file_version = new FileVersionInfo();
        [JsonProperty]
        private FileVersionInfo control_file_version = new FileVersionInfo();
        [JsonProperty]
        private List<FileVersionInfo> user_file_version = new List<FileVersionInfo>();
        [JsonProperty]
        private List<FileVersionInfo> parameter_file_version = new List<FileVersionInfo>();
        [JsonProperty]
        private string  key_version;
        [JsonProperty]
        private string  ped_version;
        [JsonProperty]
        private string emv_kernel_version;
        [JsonProperty]
        private string  font_file_version;
        [JsonProperty]
        private string  product_serial_number;
        [JsonProperty]
        private string bluetooth_mac_address;
        
        /// <summary>
        /// Parameterless constructor for Json.NET, which creates the object, runs the field
        /// initializers, then sets only members present in the JSON.
        /// </summary>
        [JsonConstructor]
        private ReaderVersionInfo()
        {

        }

        /// <summary>
        /// Copies every field from the builder's working instance; the lists and FileVersionInfo
        /// objects are shared by reference, not cloned.
        /// </summary>
        private ReaderVersionInfo(Builder builder)
        {
            setHardwareType(builder.getInfo().getHardwareType());
            setBootFileVersion(builder.getInfo().getBootFileVersion());
            setControlFileVersion(builder.getInfo().getControlFileVersion());
            setUserFileVersions(builder.getInfo().getUserFileVersions());
            setParameterFileVersions(builder.getInfo().getParameterFileVersions());
            setKeyVersion(builder.getInfo().getKeyVersion());
            setPedVersion(builder.getInfo().getPedVersion());
            setFontFileVersion(builder.getInfo().getFontFileVersion());
            setProductSerialNumber((builder.getInfo().getProductSerialNumber()));
            setBluetoothMacAddress(builder.getInfo().getBluetoothMacAddress());
            setEmvKernelVersion(builder.getInfo().getEmvKernelVersion());
        }

        /// <summary>
        /// JSON keys with no matching field are ignored under Json.NET's default settings.
        /// </summary>
        public static ReaderVersionInfo getreaderVersionInfoFrmJson(string jsonValue)
        {
            ReaderVersionInfo readerVersionInfo = JsonConvert.DeserializeObject<ReaderVersionInfo>(jsonValue);
            return readerVersionInfo;
        }

        public static string getJsonFromReaderVersion(ReaderVersionInfo readerVersionInfo)
        {
            return JsonConvert.SerializeObject(readerVersionInfo);
        }

        /// <summary>
        /// Searches the boot file, then the control file, then user files, then parameter files.
        /// The first entry whose name portion matches info wins, null list entries are skipped, and
        /// null is returned when nothing matches. For example, if a name matches both a user file
        /// and a parameter file, the user file is returned.
        /// </summary>
        public FileVersionInfo getFileVersionInfoFor(FileVersionInfo info)
        {
            if (info.namePortionMatches(boot_file_version))
            {
                return boot_file_version;
            }
            else if (info.namePortionMatches(control_file_version))
            {
                return control_file_version;
            }
            else
            {
                foreach (FileVersionInfo fileVersionInfo in user_file_version)
                {
                    if (fileVersionInfo != null && info.namePortionMatches(fileVersionInfo))
                    {
                        return fileVersionInfo;
                    }
                }
                foreach (FileVersionInfo fileVersionInfo in parameter_file_version)
                {
                    if (fileVersionInfo != null && info.namePortionMatches(fileVersionInfo))
                    {
                        return fileVersionInfo;
                    }
                }
                return null;
            }
        }


        /// <summary>
        /// Same output as getJsonFromReaderVersion(this); private fields are written because of
        /// their JsonProperty attributes.
        /// </summary>
        public string toJson()
        {
            return JsonConvert.SerializeObject(this);
        }


        //Builder can be used to add a list of fileversions
        public class Builder
        {

            /// <summary>
            /// The working instance each chained call fills. build() copies it, and setters replace
            /// whole values, so later builder calls do not change instances already built.
            /// </summary>
            private ReaderVersionInfo info;

            /// <summary>
            /// The hardware type is the only constructor argument. Every other field keeps its
            /// initializer default until its method is called, so Builder("x").build() has empty
            /// file lists.
            /// </summary>
            public Builder(string hardwareType)
            {
                info = new ReaderVersionInfo();
                info.setHardwareType(hardwareType);
            }

            /// <summary>
            /// File version methods wrap their strings through FileVersionInfo.newInstance, while
            /// string fields are stored as given; each method returns this for chaining.
            /// </summary>
            public Builder bootFileVersion(string bootFileVersion)
            {
                info.setBootFileVersion(FileVersionInfo.newInstance(bootFileVersion));
                return this;
            }

            public Builder controlFileVersion(string control_file_version)
            {
                info.setControlFileVersion(FileVersionInfo.newInstance(control_file_version));
                return this;
            }

            public Builder userFileVersions(List<string> user_file_versions)
            {
                info.setUserFileVersions(fviListFromStringList(user_file_versions));
                return this;
            }

            public Builder parameterFileVersions(List<string> parameter_file_versions)
            {
                info.setParameterFileVersions(fviListFromStringList(parameter_file_versions));
                return this;
            }

            public Builder keyVersion(string key_version)
            {
                info.setKeyVersion(key_version);
                return this;
            }

            public Builder pedVersion(string ped_version)
            {
                info.setPedVersion(ped_version);
                return this;
            }

            public Builder emvKernelVersion(string emv_kernel_version)
            {
                info.setEmvKernelVersion(emv_kernel_version);
                return this;
            }

            public Builder fontFileVersion(string font_file_version)
            {
                info.setFontFileVersion(font_file_version);
                return this;
            }

            public Builder productSerialNumber(string product_serial_number)
            {
                info.setProductSerialNumber(product_serial_number);
                return this;
            }

            public Builder bluetoothMacAddress(string bluetoothMacAddress)
            {
                info.setBluetoothMacAddress(bluetoothMacAddress);
                return this;
            }

            /// <summary>
            /// Converts in order, one FileVersionInfo per string; an empty list gives an empty
            /// list, and stringList must not be null.
            /// </summary>
            private List<FileVersionInfo> fviListFromStringList(List<string> stringList)
            {
                List<FileVersionInfo> fviList = new List<FileVersionInfo>();
                foreach (string str in stringList)
                {
                    fviList.Add(FileVersionInfo.newInstance(str));
                }
                return fviList;
            }

            /// <summary>
            /// May be called more than once; each call yields a separate instance copied from the
            /// current builder state.
            /// </summary>
            public ReaderVersionInfo build()
            {
                return new ReaderVersionInfo(this);
            }

            /// <summary>
            /// Exposes the working instance itself, which the private constructor reads from.
            /// </summary>
            public ReaderVersionInfo getInfo()
            {
                return info;
            }
        }

        public string getHardwareType()
        {
            return hardwareType;
        }

        public FileVersionInfo getBootFileVersion()
        {
            return boot_file_version;
        }

        public FileVersionInfo getControlFileVersion()
        {
            return control_file_version;
        }

        /// <summary>
        /// Returns the stored list itself, so a caller's changes to it are seen by this object and
        /// by getFileVersionInfoFor.
        /// </summary>
        public List<FileVersionInfo> getUserFileVersions()
        {
            return user_file_version;
        }

        public List<FileVersionInfo> getParameterFileVersions()
        {
            return parameter_file_version;
        }

        public string getKeyVersion()
        {
            return key_version;
        }

        public string getPedVersion()
        {
            return ped_version;
        }

        public string getFontFileVersion()
        {
            return font_file_version;
        }

        public string getProductSerialNumber()
        {
            return product_serial_number;
        }

        public string getBluetoothMacAddress()
        {
            return bluetooth_mac_address;
        }

        public string getEmvKernelVersion()
        {
            return emv_kernel_version;
        }

        /// <summary>
        /// Private setters, called only by the constructors and by Builder, which as a nested class
        /// may use them.
        /// </summary>
        private void setHardwareType(string hardwareType)
        {
            this.hardwareType = hardwareType;
        }

        private void setBootFileVersion(FileVersionInfo bootFileVersion)
        {
            this.boot_file_version = bootFileVersion;
        }

        private void setControlFileVersion(FileVersionInfo control_file_version)
        {
            this.control_file_version = control_file_version;
        }

        private void setUserFileVersions(List<FileVersionInfo> user_file_versions)
        {
            this.user_file_version = user_file_versions;
        }

        private void setParameterFileVersions(List<FileVersionInfo> parameter_file_versions)
        {
            this.parameter_file_version = parameter_file_versions;
        }

        private void setKeyVersion(string key_version)
        {
            this.key_version = key_version;
        }

        private void setPedVersion(string ped_version)
        {
            this.ped_version = ped_version;
        }

        private void setFontFileVersion(string font_file_version)
        {
            this.font_file_version = font_file_version;
        }

        private void setProductSerialNumber(string product_serial_number)
        {
            this.product_serial_number = product_serial_number;
        }

        private void setBluetoothMacAddress(string bluetoothMacAddress)
        {
            this.bluetooth_mac_address = bluetoothMacAddress;
        }

        private void setEmvKernelVersion(string emv_kernel_version)
        {
            this.emv_kernel_version = emv_kernel_version;
        }

	}

}
