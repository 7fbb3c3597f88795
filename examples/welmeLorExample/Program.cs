/*
 * Saves one Score to a folder under the temp path with welmeLor's XML, binary and SOAP
 * serializers, loads each copy back and prints its two fields. It then prints whether LoadSoap
 * gives null for a file that was never written. It writes three lines, the middle one empty, and
 * prints what ReadFile returns. It checks one path in its exact case and again in upper case. It
 * looks up a key once by name and once by Keys value.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Input;
using welmeLor;

[Serializable]
public class Score
{
    public string Name;
    public int Points;
}

public static class Program
{
    public static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "welmeLorExample");
        Score score = new Score { Name = "Anne", Points = 1200 };

        Serialization.SaveXml(score, Path.Combine(dir, "score.xml"), true);
        Score xml = (Score)Serialization.LoadXml<Score>(Path.Combine(dir, "score.xml"));
        Console.WriteLine("XML:    " + xml.Name + " " + xml.Points);

        Serialization.SaveBinary(score, Path.Combine(dir, "score.bin"), true);
        // Besides the path, LoadBinary takes the example's name and this assembly's full name; the
        // object it returns is cast back to Score.
        Score binary = (Score)Serialization.LoadBinary(Path.Combine(dir, "score.bin"), "welmeLorExample", typeof(Score).Assembly.FullName);
        Console.WriteLine("Binary: " + binary.Name + " " + binary.Points);

        Serialization.SaveSoap(score, Path.Combine(dir, "score.soap"), true);
        Score soap = (Score)Serialization.LoadSoap(Path.Combine(dir, "score.soap"));
        Console.WriteLine("SOAP:   " + soap.Name + " " + soap.Points);
        Console.WriteLine("Missing file gives null: " + (Serialization.LoadSoap(Path.Combine(dir, "none.soap")) == null));

        TextFile.WriteFile(new[] { "first", "", "second" }, Path.Combine(dir, "lines.txt"));
        Console.WriteLine("Text lines: " + string.Join(", ", TextFile.ReadFile(Path.Combine(dir, "lines.txt"))));

        Console.WriteLine("Exact case found: " + FileUtils.CheckCaseSensitiveFilePath(Path.Combine(dir, "lines.txt")));
        // Only the file name's case differs from the call above, so the two printouts show whether
        // the check tells case apart.
        Console.WriteLine("Other case found: " + FileUtils.CheckCaseSensitiveFilePath(Path.Combine(dir, "LINES.txt")));

        Console.WriteLine("Key \"Return\": " + Input.FindKey("Return").Id);
        Console.WriteLine("Key Enter: " + Input.FindKey(Keys.Enter).Name);
    }
}
