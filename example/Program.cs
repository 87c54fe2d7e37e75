/*
 * Shows the IRPack API in use. It round-trips a Player through IR.Serialize and
 * IR.Deserialize<Player>, then prints the byte count and the restored fields. It then bundles two
 * byte arrays with IR.Pack and prints each array that IR.UnPack returns.
 */
using System;
using System.Collections.Generic;
using IRPack;

public class Player
{
    public int Id { get; set; }
    public string Name { get; set; }
    public double Score { get; set; }
    public int[] Items { get; set; }
}

public static class Program
{
    public static void Main()
    {
        byte[] bytes = IR.Serialize(new Player { Id = 7, Name = "Ada", Score = 9.5, Items = new[] { 1, 2, 3 } });
        Player back = IR.Deserialize<Player>(bytes);
        Console.WriteLine($"{bytes.Length} bytes -> Id={back.Id} Name={back.Name} Score={back.Score} Items={string.Join(",", back.Items)}");

        byte[] pack = IR.Pack(new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[] { 40, 50 } });
        foreach (byte[] item in IR.UnPack(pack))
        {
            Console.WriteLine("unpacked " + BitConverter.ToString(item));
        }
    }
}
