using System;
using System.IO;
using System.Reflection;
using MsrLib;
using RbaLib;
using ZalroNo;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The CPX engine's configuration check and the texts it shows on the PIN pad and receipt.
    /// </summary>
    public class CpxEngineConfigTests
    {
        private static ConfigObject ValidTerminal()
        {
            return new ConfigObject
            {
                Terminal = new ConfigObject.TerminalProperties { CardEntryTimeout = 30, PINEntryTimeout = 30, StandardEntryTimeout = 30, EnableDebitCashback = true },
                EMV = new ConfigObject.EMVProperties { EnableEMV = true, TerminalCapabilities = "e0f8c8", CountryCode = "124", CurrencyCode = "124" },
            };
        }

        [Theory]
        [InlineData(0, "CardEntryTimeout has an invalid value")]
        [InlineData(120, "CardEntryTimeout must be less than 120 (seconds)")]
        public void TimeoutsOutsideOneToTwoMinutesAreRefused(int timeout, string message)
        {
            ConfigObject config = ValidTerminal();
            config.Terminal.CardEntryTimeout = timeout;

            Assert.Equal(message, Assert.Throws<PTxEException>(() => config.ValidateConfiguration()).Message);
        }

        [Fact]
        public void DebitCashbackNeedsTheCashbackCapabilityBit()
        {
            ConfigObject config = ValidTerminal();
            config.EMV.AdditionalTerminalCapabilities = "6000f0a001";

            var ex = Assert.Throws<PTxEException>(() => config.ValidateConfiguration());

            Assert.Equal("EMV AdditionalTerminalCapabilities field does not support Debit Cashback", ex.Message);
            Assert.Equal("E0F8C8", config.EMV.TerminalCapabilities);
        }

        [Fact]
        public void StringsSectionOfTheConfigFileIsLoaded()
        {
            var cfg = new CpxMsrDevice.DeviceConfiguration();
            Type type = typeof(CpxMsrDevice).GetNestedType("V2ConfigFileParser", BindingFlags.NonPublic);
            object parser = Activator.CreateInstance(type, cfg);
            IniFileParser.Parse(new StringReader("[Strings:fr]\nTotal=Montant\n"), e => type.GetMethod("ProcessIniEntry").Invoke(parser, new object[] { e }));

            Assert.Equal("Montant", cfg.ResolveString(1, "Total", null));
        }

        [Fact]
        public void TextsComeInTheCardholdersLanguage()
        {
            Assert.Equal("Remove card", Message.GetPINPadText(Message.PINPadMessageID.REMOVE_CARD, TxnObject.Language.English));
            Assert.Equal("Retirer la carte", Message.GetPINPadText(Message.PINPadMessageID.REMOVE_CARD, TxnObject.Language.French));
            Assert.Equal("Merci", Message.GetReceiptText(Message.ReceiptMessageID.THANK_YOU, TxnObject.Language.French));
            Assert.Equal("CAPK list empty", Message.GetOperatorText(Message.OperatorMessageID.CAPK_LIST_EMPTY));
        }
    }
}
