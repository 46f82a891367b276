/*
 * Checks that a DBC record saved by ConfigurationManager loads back unchanged, that a missing file
 * or an empty required attribute gives its named error, and that PackerUtil's packing returns the
 * same text with and without compression. The tests of the assembly run one at a time because
 * three of them write or delete the same DBC file.
 */
using System;
using System.IO;
using _mivivia_BusinessServiceLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The DBC file next to the library, and the packing of the tunnel's strings.</summary>
    public class ConfigurationTests
    {
        [Fact]
        public void SavedDbcIsLoadedBack()
        {
            // The password holds characters that are special in XML, so the round trip shows they
            // come back unchanged.
            ConfigurationManager.SaveDbcRec(new TDBCRec { Identifier = "SITE-1", SourceIdent = "SHOP-1", SourceType = "WP", ServerName = "localhost,1433", DataBaseName = "shop", Password = "p&<w", IISUrl = "https://localhost:8443/_mivivia_DNS.svc?DBC=DNS" });

            TDBCRec dbc = ConfigurationManager.LoadDbcRec(forceReload: true);

            Assert.Equal(new[] { "SITE-1", "SHOP-1", "WP", "localhost,1433", "shop", "p&<w", "https://localhost:8443/_mivivia_DNS.svc?DBC=DNS" },
                new[] { dbc.Identifier, dbc.SourceIdent, dbc.SourceType, dbc.ServerName, dbc.DataBaseName, dbc.Password, dbc.IISUrl });
        }

        [Fact]
        public void MissingDbcFileIsNamed()
        {
            File.Delete(ConfigurationManager.GetDbcFilePath());

            Exception error = Assert.Throws<Exception>(() => ConfigurationManager.LoadDbcRec(forceReload: true));

            Assert.Equal("Dbc o nazwie " + ConfigurationManager.GetDbcFilePath() + " nie istnieje!", error.Message);
        }

        [Theory]
        [InlineData("Identifier")]
        [InlineData("SourceIdent")]
        [InlineData("SourceType")]
        public void DbcWithoutRequiredAttributeIsRefused(string attribute)
        {
            var dbc = new TDBCRec { Identifier = "SITE-1", SourceIdent = "SHOP-1", SourceType = "WP" };
            // Only the named attribute is emptied, so each case still has the other two filled.
            typeof(TDBCRec).GetProperty(attribute).SetValue(dbc, "");
            ConfigurationManager.SaveDbcRec(dbc);

            Exception error = Assert.Throws<Exception>(() => ConfigurationManager.LoadDbcRec(forceReload: true));

            Assert.Equal("Nie zdefiniowano atrybutu " + attribute + " w pliku Dbc!", error.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PackedTextIsUnpackedUnchanged(bool compress)
        {
            // Polish letters and CR LF test the encoding, and the 70000 repeated characters make
            // the text long enough that compression must shorten it.
            string text = "SELECT nazwa FROM kontrahenci WHERE miasto = 'Łódź' -- zażółć gęślą jaźń\r\n" + new string('x', 70000);

            string packed = PackerUtil.SerializeRespond(text, compress);

            // With compression the packed form must be shorter than the text; without it, it must
            // not be.
            Assert.Equal(compress, packed.Length < text.Length);
            Assert.Equal(text, PackerUtil.DeserializeRespond(packed, compress));
        }
    }
}
