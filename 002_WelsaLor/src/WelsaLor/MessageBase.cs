/*
 * Base for serializable messages that carry a lane number, used as the XML element laneId.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor
{
    [Serializable]
    public abstract class MessageBase
    {
        [FieldName("laneID")]
        [XmlElement("laneId")]
        [Category("\t2-Common")]
        [Browsable(false)]
        public int LaneId { get; set; }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool ShouldSerializeLaneId()
        {
            return (LaneId != 0);
        }
    }
}
