/*
 * Pins down the behaviour of IRPack's IR class with xUnit facts. Small fixes an exact wire layout,
 * while Item mixes enums of two underlying sizes, strings, arrays, structs, a nested class and an
 * ignored property for round trips. Serialize and Deserialize are checked against expected bytes
 * and malformed buffers. Pack and both UnPack variants are checked against expected bytes and
 * against whether their results share memory with the inputs, and Reverse and Reverse_v2 are
 * checked by applying each one twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IRPack;
using Xunit;

public enum Kind { None, Some }
public enum Shade : sbyte { Dark = 1, Light = 100 }
public struct Pt { public int X { get; set; } public int Y { get; set; } }
public class Leaf { public string Name { get; set; } }
public class Item
{
    public sbyte Delta { get; set; }
    public Kind Kind { get; set; }
    public Shade Shade { get; set; }
    public string Text { get; set; }
    public int[] Numbers { get; set; }
    public Pt[] Path { get; set; }
    public Leaf[] Leaves { get; set; }
    public Leaf Child { get; set; }
    /// <summary>
    /// Set to 9 in the round-trip test, yet expected back as 0, so the serializer must leave it
    /// out.
    /// </summary>
    [IgnoreDataMember] public int Skipped { get; set; }
}
public class Small
{
    public short A { get; set; }
    public string B { get; set; }
    public Leaf C { get; set; }
    [IgnoreDataMember] public int D { get; set; }
}

public class IRTests
{
    [Fact]
    public void SerializeWritesPropertiesInOrderWithPrefixesAndPresenceBytes()
    {
        var bytes = IR.Serialize(new Small { A = 0x0102, B = "hi", C = new Leaf(), D = 5 });
        // Traced from the values: A is written as 2,1 (0x0102, low byte first); B is a four-byte
        // length of 2 followed by 'h','i'; C is a presence byte of 1 followed by its null Name as
        // four zero bytes; D is omitted.
        Assert.Equal(new byte[] { 2, 1, 2, 0, 0, 0, (byte)'h', (byte)'i', 1, 0, 0, 0, 0 }, bytes);
        // An enum value of 300 must raise OverflowException instead of being written.
        Assert.Throws<OverflowException>(() => IR.Serialize(new Item { Kind = (Kind)300 }));
    }

    [Fact]
    public void DeserializeRestoresClassesAndStructs()
    {
        var item = new Item
        {
            Delta = -7, Kind = Kind.Some, Shade = Shade.Light, Text = "héllo", Numbers = new[] { 1, -2 },
            Path = new[] { new Pt { X = 1, Y = 2 }, new Pt { X = 30, Y = 40 } },
            Leaves = new[] { new Leaf { Name = "a" }, null }, Skipped = 9,
        };
        var back = IR.Deserialize<Item>(IR.Serialize(item));
        Assert.Equal((sbyte)-7, back.Delta);
        Assert.Equal(Kind.Some, back.Kind);
        Assert.Equal(Shade.Light, back.Shade);
        Assert.Equal("héllo", back.Text);
        Assert.Equal(new[] { 1, -2 }, back.Numbers);
        Assert.Equal(item.Path, back.Path);
        Assert.Equal("a", back.Leaves[0].Name);
        Assert.Null(back.Leaves[1]);
        Assert.Null(back.Child);
        Assert.Equal(0, back.Skipped);

        var pt = IR.Deserialize<Pt>(IR.Serialize(new Pt { X = 3, Y = 4 }));
        Assert.Equal(new Pt { X = 3, Y = 4 }, pt);
    }

    [Fact]
    public void DeserializeThrowsOnArrayLengthPastTheEnd()
    {
        // The 100 near the end is read as an array length far larger than the bytes left, so
        // reading must throw instead of running past the end.
        var bytes = new byte[] { 0, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 1 };
        Assert.Throws<ArgumentOutOfRangeException>(() => IR.Deserialize<Item>(bytes));
    }

    [Fact]
    public void PackScramblesACopyAndLeavesTheCallersArrays()
    {
        var item = new byte[] { 10, 20, 30, 40 };
        var list = new List<byte[]> { item, new byte[] { 5 } };
        // Each item gets a four-byte little-endian length. The four-byte item is scrambled, while
        // the one-byte item comes out unchanged.
        Assert.Equal(new byte[] { 4, 0, 0, 0, 0x9E, 0xA8, 0x8A, 0x94, 1, 0, 0, 0, 5 }, IR.Pack(list));
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, item);
        Assert.Equal(new byte[] { 4, 0, 0, 0, 10, 20, 30, 40, 1, 0, 0, 0, 5 }, IR.Pack(list, false));
        // An empty list packs to null, not to an empty array.
        Assert.Null(IR.Pack(new List<byte[]>()));
    }

    [Fact]
    public void UnPackReturnsCopies()
    {
        var pack = IR.Pack(new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } });
        var list = IR.UnPack(pack);
        // Overwriting the pack after unpacking must not reach the returned arrays, which shows
        // they are copies.
        pack[4] = 0;
        Assert.Equal(2, list.Count);
        Assert.Equal(new byte[] { 1, 2, 3 }, list[0]);
        Assert.Equal(new byte[] { 4, 5 }, list[1]);
    }

    [Fact]
    public void UnPackWithoutCopyUnscramblesSlicesOfThePackInPlace()
    {
        var pack = IR.Pack(new List<byte[]> { new byte[] { 1, 2, 3, 4 }, new byte[] { 6 } });
        var list = IR.UnPackWithoutCopy(pack);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, list[0].ToArray());
        Assert.Equal(new byte[] { 6 }, list[1].ToArray());
        // The pack's own bytes at 4..8 are now plain, so this variant unscrambles in place and its
        // results view the pack.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, pack[4..8]);
    }

    [Fact]
    public void UnPackRejectsShortPacksAndLengthsPastTheEnd()
    {
        Assert.Null(IR.UnPack(new byte[4]));
        Assert.Null(IR.UnPackWithoutCopy(new byte[4]));
        // The prefix declares a 9-byte item, but only two bytes follow it.
        var bad = new byte[] { 9, 0, 0, 0, 1, 2 };
        Assert.Throws<ArgumentOutOfRangeException>(() => IR.UnPack(bad));
        Assert.Throws<ArgumentOutOfRangeException>(() => IR.UnPackWithoutCopy(bad));
    }

    [Fact]
    public void ReverseSwapsHalvesAndTwiceRestores()
    {
        var a = new byte[] { 1, 2, 3, 4 };
        IR.Reverse(a);
        Assert.Equal(new byte[] { 3, 4, 1, 2 }, a);
        IR.Reverse(a);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, a);

        IR.Reverse_v2(a);
        // Unlike Reverse, this variant also changes the byte values, yet applying it twice still
        // restores the input.
        Assert.Equal(new byte[] { 131, 132, 129, 130 }, a);
        IR.Reverse_v2(a);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, a);
    }
}
