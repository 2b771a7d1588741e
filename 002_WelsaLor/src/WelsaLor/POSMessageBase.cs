/*
 * Base for serializable point-of-sale messages that carry a lane id, which serialization omits
 * when it is zero.
 */
using System;

using System.ComponentModel;
using System.Xml.Serialization;

using WelsaLor.Meta;

namespace WelsaLor
{
	[Serializable]
	public abstract class POSMessageBase
	{
		[Category("\t2-Common")]
		[DefaultValue(0)]
		[FieldName("laneId")]
		[XmlElement("LaneId")]
		public int LaneId { get; set; }

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public virtual bool ShouldSerializeLaneId()
		{
			// Zero matches DefaultValue(0), so a default lane id is skipped.
			return LaneId != 0;
		}
	}
}
