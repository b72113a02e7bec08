/*
 * Checks MemBlock's bit and byte handling: bit 9 of a two-byte block lands in the second byte as
 * 0x40, and trimming leading zero bytes returns the remaining length.
 */
using BRABENIA;
using Xunit;

public class MemBlockTests
{
    [Fact]
    public void GetBitReadsTheBitThatSetBitSet()
    {
        var block = new MemBlock(2);
        block.SetBit(9, true);
        Assert.Equal(1, block.GetBit(9));
        Assert.Equal("00 40 ", block.GetAsString());
    }

    [Fact]
    public void RemoveLeadingZeroBytesReturnsTheNewLength()
    {
        var block = new MemBlock("00 00 12 34");
        Assert.Equal(2, block.RemoveLeadingZeroBytes());
        Assert.Equal("12 34 ", block.GetAsString());
    }
}
