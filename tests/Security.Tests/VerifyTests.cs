/*
 * Tests that both verify controls, the plain one returning XML and the web one returning JSON,
 * refuse an unknown client code. Each then reports zero keys and an empty key list in its own
 * format.
 */
using RendaTia.MulTiCAVerify;
using Xunit;

namespace Security.Tests
{
    public class VerifyTests
    {
        [Fact]
        public void AnUnknownClientCodeLeavesTheDefaultProvider()
        {
            OBSAVIK Control = new OBSAVIK();
            Assert.False(Control.AssignClient("0000_00"));
            Assert.Equal(0, Control.GetKeyCount());
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><KeyList />", Control.EnumKeyInfo());
            WebOBSAVIK Web = new WebOBSAVIK();
            Assert.False(Web.AssignClient("0000_00"));
            Assert.Equal(0, Web.GetKeyCount());
            Assert.Equal("[]", Web.EnumKeyInfo());
        }
    }
}
