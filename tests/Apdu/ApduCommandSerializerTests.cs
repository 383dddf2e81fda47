/*
 * Checks that ApduCommandSerializer.Deserialize picks a command type from raw APDU bytes and that
 * the command rebuilds its bytes differently for T=0 and T=1. It also checks that packets it
 * cannot handle come back as the shared Command.Empty instance. Each case passes a hex packet
 * through Deserialize, checks the resulting type, then serializes it under each protocol and
 * compares the hex.
 */
using System;
using PCSC;
using Tacho.CardReader.Apdu;
using Tacho.CardReader.Apdu.Commands;
using Xunit;

namespace Tests
{
    public class ApduCommandSerializerTests
    {
        [Theory]
        // 0C B0, 0C D6, 00 D7 and 0C A4 are remapped to another command; the INS byte stays.
        [InlineData("0CB0000002AABB10", typeof(ReadBinaryWithDataCommand), "0CB0000002AABB", "0CB0000002AABB10")]
        [InlineData("00B0000010", typeof(ReadBinaryCommand), "00B0000010", "00B0000010")]
        [InlineData("0CD6000002AABB", typeof(UpdateBinaryWithResponseCommand), "0CD6000002AABB00", "0CD6000002AABB00")]
        [InlineData("00D6000002AABB", typeof(UpdateBinaryCommand), "00D6000002AABB", "00D6000002AABB00")]
        [InlineData("00D7000002AABB", typeof(UpdateBinaryCommand), "00D7000002AABB", "00D7000002AABB00")]
        [InlineData("0CD7000002AABB", typeof(UpdateBinaryWithResponseCommand), "0CD7000002AABB00", "0CD7000002AABB00")]
        [InlineData("0CA4020C020002", typeof(SelectFileWithResponseCommand), "0CA4020C020002", "0CA4020C02000200")]
        [InlineData("00A4020C02000210", typeof(SelectFileCommand), "00A4020C020002", "00A4020C020002")]
        public void DeserializePicksTheCommandAndRebuildsLeByProtocol(string packet, Type type, string t0, string t1)
        {
            // Take the first row: 0C B0 00 00, Lc 02, data AABB, Le 10. T=0 must drop the trailing
            // Le 10, while T=1 keeps it. In the 0CD6 and 0CD7 rows, both protocols expect an Le 00
            // appended.
            var command = ApduCommandSerializer.Deserialize(Convert.FromHexString(packet));

            Assert.IsType(type, command);
            Assert.Equal(t0, Convert.ToHexString(command.ToByteArray(SCardProtocol.T0)));
            Assert.Equal(t1, Convert.ToHexString(command.ToByteArray(SCardProtocol.T1)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("00")]
        [InlineData("00B000")]
        [InlineData("00FF0000")]
        [InlineData("0CB0000005AABB")]
        [InlineData("00D6000003AA")]
        public void UnknownOrBrokenPacketsGiveEmpty(string packet)
        {
            // Assert.Same requires the singleton instance itself, not just an equal empty command.
            // The cases cover: no bytes; one byte; three bytes, which is short of a four-byte
            // header; an INS of FF; Lc 05 with only two data bytes following; and Lc 03 with one
            // data byte.
            Assert.Same(Command.Empty, ApduCommandSerializer.Deserialize(Convert.FromHexString(packet)));
        }
    }
}
