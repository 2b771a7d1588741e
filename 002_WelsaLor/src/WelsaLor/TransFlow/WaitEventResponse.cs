/*
 * Carries one flow event back to a wait-event caller, pairing its sequence number with the event's
 * type and data. The event type is serialized as a string through _Xml_EventType rather than as
 * the enum. A string set during deserialization is returned as-is, and compatibility-check events
 * get a name drawn at random from a fixed word list. All other types are looked up in a map built
 * once by XmlUtil.GetXmlMap.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.ReceiptData;
using WelsaLor.TransFlow.Events;
using WelsaLor.Utilities;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// waitEventResponse for all flow type events (use the event type to figure out specifically what Event is inside
    /// </summary>
    [XmlType("waitEventResponse"), XmlRoot("waitEventResponse")]
    public class WaitEventResponse : TransactionSessionResponseBase
    {
        [XmlElement("sequenceNumber")]
        public int SequenceNumber { get; set; }

        [XmlIgnore]
        public TransactionEventType EventType { get; set; }

        [XmlElement("eventData")]
        public TransactionEventData EventData { get; set; }

        public WaitEventResponse()
        {
        }

        /// <summary>
        /// Copies the event's type and data; evt must not be null.
        /// </summary>
        public WaitEventResponse(int sequenceNumber, TransactionEvent evt)
        {
            SequenceNumber = sequenceNumber;
            EventType = evt.EventType;
            EventData = evt.EventData;
        }

        private static readonly Bijection<TransactionEventType, string> _eventTypeXmlMap = XmlUtil.GetXmlMap<TransactionEventType>();

        /// <summary>
        /// Provides a string name for the given TransactionEventType.
        /// </summary>
        [XmlElement("eventType")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string _Xml_EventType
        {
            // A stored string always wins, so a deserialized response reports exactly the name it
            // was read with; otherwise the name is computed on every read.
            get
            {
                if (_eventTypeStr != null)
                {
                    return _eventTypeStr;
                }
                else if (EventType == TransactionEventType.CompatibilityCheck)
                {
                    // Repeated reads can give different names for the same response.
                    return GetCompatCheckEventName();
                }
                else
                {
                    return _eventTypeXmlMap[EventType];
                }
            }
            set
            {
                _eventTypeStr = value;
            }
        }

        private string _eventTypeStr;

        /// <summary>CompatibilityCheck events look like any other event, but pick not so obscure, but still technically obscure named tags so merchants don't start to rely on CompatibilityCheck.</summary>
        private static string GetCompatCheckEventName()
        {
            // Random.Next(n) returns a value from 0 to n-1, so any word in the list can be picked
            // and the index never goes out of range.
            return __compat_event_names[__r.Next(__compat_event_names.Length)];
        }

        private static readonly Random __r = new Random();
        /// <summary>
        /// Split on single spaces into the array that GetCompatCheckEventName picks from.
        /// </summary>
        private static readonly string[] __compat_event_names ="aimfiz badkceb badkeb bayala beburtt beckdab beeyok bekdab bittyjoo blorb blorple booznik borch bozbar caskly cleesh conbak dabhhu dratsay drilbo egdelp eliwran espnis exex faift feeyuk filfre fizmo fiznav foblub fripple frolg frotz fweep gaspar ghel-ooh gilch girgol givans gizgum glorf gloth gnusto golgatem golmac gondar gorch grigpo guncho hseelc huncho igram imali izwow izyuk jindak katpil kcorht kendall kepmkomn koaasst koyeeb krak krebf kulcad kuyeef ledak lesoch lexdom lidibo liskon lladnek lleps lobal loktar louganis luncho malyon margi maxov meef melbor metaglog mortin musdex narwile nerzo nikmo nitfol nonav obidil oblird onkik otsung ozmoo partay pax-ten plasto pulver quelbo qwerty radnog rezrov satchmoz shazok snavig stegaw swanko swanzo taclor tansey throck tinsot tossio trizbort ttrubeb umboz urbzig vardik vaxum vezza vorzer voxam wigro yastard yimfil yomin yonk yozozzo yumzo zemdor zifmia zikkle zimbor zimdor zooka zugthug".Split(new[] { ' ' });
    }
}
