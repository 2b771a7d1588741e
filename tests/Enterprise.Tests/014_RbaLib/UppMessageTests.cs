using System.Text;
using MsrLib;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// UPP messages as the terminal sends them (payload of a frame, without STX/ETX/LRC) and as the
    /// driver builds them.
    /// </summary>
    public class UppMessageTests
    {
        private static readonly Encoding Enc = Utils.UppEncoding;

        private static byte[] Bytes(string payload) => Enc.GetBytes(payload);

        [Fact]
        public void SwipedCardReadResponseIsParsedIntoTracks()
        {
            // "23." + exit '0' (good read) + source 'M' (swiped) + track 1 FS track 2 FS track 3.
            byte[] msg = Bytes("23.0M%B4111111111111111^TEST/CARD^25121010000000000000?\x1C" +
                               ";4111111111111111=25121010000000000000?\x1C");

            var parsed = UppMessageParser.ParseMessage(Enc, msg, new LogShim());

            var response = Assert.IsType<CardReadResponse>(parsed);
            Assert.Equal(UppMessageId.CardReadRequest, response.MessageId);
            Assert.Equal(CardReadResponse.ExitType.GoodRead, response.Status);
            Assert.Equal(UppCardSource.MsdSwiped, response.CardSource);
            Assert.Equal("%B4111111111111111^TEST/CARD^25121010000000000000?", response.Track1.ToNativeString());
            Assert.Equal(";4111111111111111=25121010000000000000?", response.Track2.ToNativeString());
            Assert.Equal(string.Empty, response.Track3);
        }

        [Fact]
        public void CardReadResponseButtonAndUnknownExitCodes()
        {
            // A button press carries the button id where a read carries the card source.
            var button = CardReadResponse.Parse(Enc, Bytes("23.3B"), new LogShim());
            Assert.Equal(CardReadResponse.ExitType.ButtonPressed, button.Status);
            Assert.Equal('B', button.ButtonId);
            Assert.Null(button.Track2);

            // An exit code the driver does not know becomes Unknown rather than passing through.
            var unknown = CardReadResponse.Parse(Enc, Bytes("23.Z"), new LogShim());
            Assert.Equal(CardReadResponse.ExitType.Unknown, unknown.Status);
        }

        [Fact]
        public void StatusResponseGivesStatusTextAndForm()
        {
            var parsed = UppMessageParser.ParseMessage(Enc, Bytes("11.99Welcome\x1C" + "ADVERT.K3Z"), new LogShim());

            var status = Assert.IsType<StatusResponse>(parsed);
            Assert.Equal(StatusResponse.StatusCode.Idle, status.Status);
            Assert.Equal("Welcome", status.CurrentDisplayText);
            Assert.Equal("ADVERT.K3Z", status.CurrentFormName);
        }

        [Fact]
        public void CardReadRequestListsTheEnabledReaders()
        {
            byte[] request = CardReadRequest.Serialize(Enc, "Swipe or insert card", "CARD.K3Z",
                UppCardReader.EmvContact | UppCardReader.Magstripe | UppCardReader.ManualEntry);

            Assert.Equal("23.Swipe or insert card\x1C" + "CARD.K3Z\x1C\x1C" + "MSH", Enc.GetString(request));
        }
    }
}
