/*
 * Checks framework behaviour the pbx relies on, using a fresh BroadsoftPbx and its lines with no
 * server: property vetoes and conversions, dial commands, number parsing and comparison, number
 * rewrite rules, forwarding lists and option strings. The tests that create a pbx dispose it in a
 * finally block, so a failed assertion does not leave it alive. The other tests use TelUri,
 * RegExpArray, TelServices, CnoServiceClass, FwdItems and TelOptions directly, each checking one
 * input that passes and one that fails.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using Xunit;

namespace Tests.BS
{
    /// <summary>The framework rules the plug-in's jobs rest on, through the plug-in's own pbx and line.</summary>
    public class FrameworkRulesTests
    {
        [Fact]
        public void PropertyVetoKeepsTheOldValue()
        {
            var pbx = new BroadsoftPbx();
            try
            {
                var line = pbx.AddLine("alice@example.com");
                // The line's handler refuses LineClass; read-only properties refuse any outside set.
                var lineClass = line.Properties[Prop.LineClass].GetValue<string>();
                // A refused set throws TelException and keeps the earlier value, which the next
                // assertion reads back.
                Assert.Throws<TelException>(() => line.Properties[Prop.LineClass].Value = "other");
                Assert.Equal(lineClass, line.Properties[Prop.LineClass].GetValue<string>());
                Assert.Throws<TelException>(() => pbx.Properties["SystemName"].Value = "x");
                Assert.Equal("Broadsoft/Broadworks Pbx", pbx.Properties["SystemName"].GetValue<string>());
                // The system class handler re-applies the line defaults.
                pbx.Properties["BSSystemClass"].Value = "BroadWorks";
                Assert.Equal("bs;works", line.Properties[Prop.LineClass].GetValue<string>());
                // Assigning to an unknown property name also throws TelException.
                Assert.Throws<TelException>(() => pbx.Properties["NoSuchProperty"].Value = 1);
            }
            finally
            {
                pbx.Dispose();
            }
        }

        [Fact]
        public void PropertyValuesConvertToTheTypesTheCodeReads()
        {
            var pbx = new BroadsoftPbx();
            try
            {
                var line = pbx.AddLine("l");
                // A new line starts with BSFlags set to Default.
                Assert.Equal(BSLineFlags.Default, line.Properties[Prop.BSFlags].GetValue<BSLineFlags>());
                // String values are accepted and converted on read: "8080" comes back as the int
                // 8080 and "true" as the bool true.
                pbx.Properties["BSConnectionPort"].Value = "8080";
                Assert.Equal(8080, pbx.Properties["BSConnectionPort"].GetValue<int>());
                pbx.Properties["WebProxyEnabled"].Value = "true";
                Assert.True(pbx.Properties["WebProxyEnabled"].GetValue<bool>());
                // IsDefault stays true for a property that was never set.
                Assert.True(line.Properties["MaskPickupStates"].IsDefault);
            }
            finally
            {
                pbx.Dispose();
            }
        }

        [Fact]
        public void DialCommandIsNotDialled()
        {
            var pbx = new BroadsoftPbx();
            try
            {
                var line = pbx.AddLine("alice@example.com");
                // A closed line would refuse a real destination; a dial command is handled before that.
                line.MakeCall("##UpdateText", Guid.NewGuid(), "x");
                Assert.Throws<TelException>(() => line.MakeCall("1002", Guid.NewGuid(), "y"));
                // Parse returns null for a name that is not a known command.
                Assert.Null(new TelDialCommands((c, a) => true).Parse("##NoSuchCommand"));
            }
            finally
            {
                pbx.Dispose();
            }
        }

        /// <summary>
        /// Each row gives the input, the expected kind and the expected digits: the tel URI loses
        /// its spaces and ;ext part, the sip URIs keep only the user part, and bare text loses
        /// brackets, spaces and dashes, so "(089) 12-34" becomes 0891234 of kind Extension.
        /// </summary>
        [Theory]
        [InlineData("tel:+49 89 1234;ext=5", TelUri.UriKind.Tel, "+49891234")]
        [InlineData("sip:1002@pbx.example.com;user=phone", TelUri.UriKind.Sip, "1002")]
        [InlineData("sip:alice@pbx.example.com", TelUri.UriKind.Sip, "alice")]
        [InlineData("(089) 12-34", TelUri.UriKind.Extension, "0891234")]
        public void NumbersAreParsed(string a_text, TelUri.UriKind a_kind, string a_number)
        {
            Assert.True(TelUri.TryParse(a_text, out var uri));
            Assert.Equal(a_kind, uri.Kind);
            Assert.Equal(a_number, uri.Number);
        }

        [Fact]
        public void InvalidNumbersAreRejectedAndMailIsKnown()
        {
            // Empty text and text with a letter among the digits both fail to parse; IsValidEMail
            // tells a mail address from a plain number.
            Assert.False(TelUri.TryParse("", out _));
            Assert.False(TelUri.TryParse("12a3", out _));
            Assert.True(TelUri.IsValidEMail("alice@example.com"));
            Assert.False(TelUri.IsValidEMail("1002"));
        }

        [Fact]
        public void NumberRulesReplaceAndReportBadRules()
        {
            // In Valid mode, bad rules are skipped and reported. Of the three ';'-separated rules
            // only the first is kept, Initialize returns false, and ParseReport names the rule
            // with no '='.
            var rules = new RegExpArray(RegExpArray.enumMode.Valid, "AdaptAddressNumbers");
            Assert.False(rules.Initialize(@"0(\d+)=+4989$1;bad(=x;noequals"));
            Assert.Equal(1, rules.Count);
            Assert.Contains("noequals", rules.ParseReport);
            string output = null, rule = null;
            // "0 1234" becomes +49891234, so $1 captured 1234 and the space was not carried into
            // the result; "1234" has no leading 0 and is left unreplaced.
            Assert.True(rules.TryReplace("0 1234", ref output, ref rule, true));
            Assert.Equal("+49891234", output);
            Assert.False(rules.TryReplace("1234", ref output, ref rule, true));
            // In Strict mode a single bad rule discards the whole set, so Count is 0.
            var strict = new RegExpArray(RegExpArray.enumMode.Strict, "x");
            strict.Initialize(@"0(\d+)=$1;bad(=x");
            Assert.Equal(0, strict.Count);
        }

        [Fact]
        public void NumbersCompareWithAndWithoutNumberService()
        {
            // The number service describes country 49, area 89, home number 1234 and internal
            // numbers of 4 digits.
            var cno = new CnoServiceClass { CountryCode = "49", AreaCode = "89", HomeNumber = "1234", InternalCnoLength = 4 };
            // Without a number service, the digits are compared once spaces are dropped, so "10
            // 02" equals 1002 but the full number with prefix does not. With the service, +49 89
            // 1234 is recognised as the home number and the rest, 1002, matches.
            Assert.True(TelServices.NumberEquals("tel-free 10 02".Replace("tel-free ", ""), "1002"));
            Assert.False(TelServices.NumberEquals("+4989123410 02", "1002"));
            Assert.True(TelServices.NumberEquals("+49891234 1002", "1002", cno));
            // A number in another area of the same country is shown in national form, +49301234 as
            // 0301234, which IsExternal then flags, while the 4-digit 1002 counts as internal.
            Assert.Equal("0301234", cno.PhoneToDisplay("+49301234"));
            Assert.True(cno.IsExternal("0301234"));
            Assert.False(cno.IsExternal("1002"));
        }

        [Fact]
        public void ForwardingsParseAndSerialize()
        {
            // Entries are numbered from 0 up to Count. Entry 0 has no Flags or State and ends up
            // with SendDestination and the Enabled state passed to Parse. Entry 1's Flags=2 gives
            // SendDestination plus VoiceMail, and its State=Disabled overrides the passed state.
            var data = new TelOptions("Count=2;Number0=1003;Number1=*86;Flags1=2;State1=Disabled");
            var items = new FwdItems();
            items.Parse(enumFeatures.AlwaysForward, enumFeatureStates.Enabled, data);
            Assert.Equal(2, items.Count);
            Assert.Equal(enumFeatureForwardFlags.SendDestination, items[0].Flags);
            Assert.Equal(enumFeatureStates.Enabled, items[0].State);
            Assert.Equal(enumFeatureForwardFlags.SendDestination | enumFeatureForwardFlags.VoiceMail, items[1].Flags);
            Assert.Equal(enumFeatureStates.Disabled, items[1].State);

            var state = enumFeatureStates.UnknownOrInvalid;
            TelOptions back = null;
            // Serialize fills back and reports Enabled here, with entry 0 enabled and entry 1
            // disabled.
            Assert.True(items.Serialize(enumFeatures.AlwaysForward, ref state, ref back));
            Assert.Equal(enumFeatureStates.Enabled, state);
            var again = new FwdItems();
            // Parsing again with Disabled as the passed state still restores each entry's own
            // state, so the serialized text stores every state explicitly.
            again.Parse(enumFeatures.AlwaysForward, enumFeatureStates.Disabled, new TelOptions(back.Options));
            Assert.Equal(items.Select(x => (x.FwdNumber, x.Flags, x.State)), again.Select(x => (x.FwdNumber, x.Flags, x.State)));

            var none = new FwdItems();
            // Null options parse to an empty list, and Serialize returns false for a list with
            // nothing in it.
            none.Parse(enumFeatures.AlwaysForward, enumFeatureStates.Disabled, new TelOptions(null));
            Assert.Empty(none);
            Assert.False(none.Serialize(enumFeatures.AlwaysForward, ref state, ref back));
        }

        [Fact]
        public void OptionValuesWithSeparatorsRoundTrip()
        {
            var o = new TelOptions();
            // The value contains the ';' and '=' that separate options, plus a backslash, yet it
            // survives the round trip through Options; reading it back as "name" shows that lookup
            // ignores case.
            o.SetString("Name", "a;b=c\\d");
            Assert.Equal("a;b=c\\d", new TelOptions(o.Options).GetString("name"));
        }
    }
}
