// Stand-in for the lz4 command-line program that 022 starts beside its own assemblies, in the
// lz4 frame format, handing the work on to K4os.Compression.LZ4.Streams. Only the two forms 022
// uses: "lz4 <input> <output>" compresses input into output; "lz4 <file.lz4>" decompresses the
// archive into the same name without ".lz4", beside it.
using System;
using System.IO;
using K4os.Compression.LZ4.Streams;

namespace lz4
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2)
                {
                    using (var input = File.OpenRead(args[0]))
                    using (var output = LZ4Stream.Encode(File.Create(args[1])))
                        input.CopyTo(output);
                }
                else if (args.Length == 1 && args[0].EndsWith(".lz4", StringComparison.OrdinalIgnoreCase))
                {
                    using (var input = LZ4Stream.Decode(File.OpenRead(args[0])))
                    using (var output = File.Create(args[0].Substring(0, args[0].Length - 4)))
                        input.CopyTo(output);
                }
                else
                {
                    Console.Error.WriteLine("usage: lz4 <input> <output> | lz4 <file.lz4>");
                    return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("lz4: " + ex.Message);
                return 1;
            }
        }
    }
}
