using System;
using System.Text;
using Xunit;

namespace clishare.Tests
{
    public class UtilityVarieTests
    {
        [Fact]
        public void HashMD5_GivesUpperCaseHex_SameForTextAndItsBytes()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", UtilityVarie.HashMD5("abc"));
            Assert.Equal(UtilityVarie.HashMD5("abc"), UtilityVarie.HashMD5(Encoding.UTF8.GetBytes("abc")));
        }

        [Fact]
        public void GetCmd_TakesTheFirstTenCharacters()
        {
            Assert.Equal("LOGINCOORE", UtilityVarie.get_cmd("LOGINCOORE127.0.0.1"));
            Assert.Throws<ArgumentOutOfRangeException>(() => UtilityVarie.get_cmd("LOGIN"));
        }

        [Fact]
        public void FormatSend_PadsTheFixedFields()
        {
            Assert.Equal("127.0.0.1      ", UtilityVarie.format_send("127.0.0.1", "IP"));
            Assert.Equal("8080 ", UtilityVarie.format_send("8080", "PORT"));
            Assert.Equal(60, UtilityVarie.format_send("user", "ID").Length);
            Assert.Equal("123456", UtilityVarie.format_send("123456", "PORT"));
            Assert.Equal("abc", UtilityVarie.format_send("abc", "NONE"));
        }
    }
}
