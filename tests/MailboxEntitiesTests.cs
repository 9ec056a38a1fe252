/*
 * Round-trips GWAEntry and ADDEntry through getXML and setXML and checks that every field that was
 * set comes back equal. It also checks that truncated XML passed to setXML on a new entry leaves
 * its fields null. GWAEntry's setXML result is asserted true, while ADDEntry's result is not
 * checked.
 */
using System;
using MailboxManager;
using Xunit;

namespace BackEnd.Tests
{
    public class MailboxEntitiesTests
    {
        [Fact]
        public void GwaEntryWrittenToXmlIsReadBack()
        {
            GWAEntry objEntry = new GWAEntry();
            objEntry.From = "alice@example.test";
            objEntry.Recipients = "bob@example.test;carol@example.test";
            // '<', '>' and '&' in the subject have to survive being written to XML and read back.
            objEntry.Subject = "Quarterly <figures> & notes";
            objEntry.DateCreated = new DateTime(2026, 3, 4, 13, 45, 0);
            objEntry.gxkid = "GXK-1";
            objEntry.bRevoked = true;
            objEntry.bYotiVerificationNeeded = true;

            GWAEntry objRead = new GWAEntry();
            // setXML returns true here, on well-formed output from getXML.
            Assert.True(objRead.setXML(objEntry.getXML()));
            Assert.Equal(objEntry.From, objRead.From);
            Assert.Equal(objEntry.Recipients, objRead.Recipients);
            Assert.Equal(objEntry.Subject, objRead.Subject);
            Assert.Equal(objEntry.DateCreated, objRead.DateCreated);
            Assert.Equal("GXK-1", objRead.gxkid);
            Assert.True(objRead.bRevoked);
            Assert.True(objRead.bYotiVerificationNeeded);
            // bRead was never set, so it reads back as false.
            Assert.False(objRead.bRead);
        }

        [Fact]
        public void AddEntryWrittenToXmlIsReadBack()
        {
            ADDEntry objEntry = new ADDEntry();
            objEntry.gxkid = "GXK-2";
            objEntry.isForwardBlocked = 1;
            objEntry.originalOwner = "owner@example.test";
            objEntry.validfrom = new DateTime(2026, 1, 1, 8, 0, 0);
            objEntry.validtill = new DateTime(2026, 12, 31, 18, 30, 0);

            ADDEntry objRead = new ADDEntry();
            objRead.setXML(objEntry.getXML());
            Assert.Equal("GXK-2", objRead.gxkid);
            Assert.Equal(1, objRead.isForwardBlocked);
            Assert.Equal("owner@example.test", objRead.originalOwner);
            Assert.Equal(objEntry.validfrom, objRead.validfrom);
            Assert.Equal(objEntry.validtill, objRead.validtill);
        }

        [Fact]
        public void BrokenXmlLeavesTheEntryUnchanged()
        {
            GWAEntry objRead = new GWAEntry();
            // The unclosed root element makes this malformed XML, so From stays null even though a
            // from element appears.
            objRead.setXML("<gwaentry><from>x</from>");
            Assert.Null(objRead.From);
            ADDEntry objAdd = new ADDEntry();
            // The gxkid element is left open, and gxkid stays null.
            objAdd.setXML("<addentry><gxkid>");
            Assert.Null(objAdd.gxkid);
        }
    }
}
