/*
 * Turns an EraseMethod into the ordered list of fill passes that SafeEraseCore writes over a file,
 * with one full overwrite per list entry. FillChar passes write a single byte value, FillRandom
 * passes write cryptographic random bytes, and FillUserPattern passes repeat a short byte
 * sequence. Each call builds new instances, so one list can serve a whole file or directory wipe.
 */
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Core;

public static class EraseMethodFactory
{
    /// <summary>
    /// The list count becomes the pass total shown in progress events. An empty list means no
    /// overwrite passes, but the file is still renamed and deleted.
    /// </summary>
    public static List<IFillMethod> CreateFillMethods(EraseMethod method, int? customPasses = null)
    {
        var fillMethods = new List<IFillMethod>();

        switch (method)
        {
            // Zeros and NistClear share the same single zero pass.
            case EraseMethod.Zeros:
            case EraseMethod.NistClear:
                // NIST SP 800-88 Clear: one pass of a fixed value.
                fillMethods.Add(new FillChar(0));
                break;
            case EraseMethod.Nsa3:
                fillMethods.Add(new FillRandom());
                fillMethods.Add(new FillChar(0));
                fillMethods.Add(new FillRandom());
                break;
            case EraseMethod.Nsa7:
                fillMethods.Add(new FillChar(0xf6));
                fillMethods.Add(new FillChar(0x00));
                fillMethods.Add(new FillChar(0xff));
                fillMethods.Add(new FillRandom());
                fillMethods.Add(new FillChar(0x00));
                fillMethods.Add(new FillChar(0xff));
                fillMethods.Add(new FillRandom());
                break;
            case EraseMethod.Bsi:
                fillMethods.Add(new FillChar(0x00));
                fillMethods.Add(new FillChar(0xff));
                fillMethods.Add(new FillChar(0x00));
                fillMethods.Add(new FillChar(0xff));
                fillMethods.Add(new FillChar(0x00));
                fillMethods.Add(new FillRandom());
                break;
            case EraseMethod.Gutmann:
                fillMethods.AddRange(CreateGutmannPasses());
                break;
            case EraseMethod.Solid:
                fillMethods.Add(new FillRandom());
                break;
            case EraseMethod.Random:
                // customPasses only affects Random. Null gives three passes, and zero or a
                // negative count gives an empty list. WipeFile and WipeDirectory pass no count, so
                // they always get three.
                var passes = customPasses ?? 3;
                for (var i = 0; i < passes; i++)
                {
                    fillMethods.Add(new FillRandom());
                }
                break;
        }

        return fillMethods;
    }

    /// <summary>
    /// Lazily yields 35 passes in this order: four random passes, 27 fixed byte or pattern passes,
    /// then four more random passes. AddRange in CreateFillMethods materializes them in that order.
    /// </summary>
    private static IEnumerable<IFillMethod> CreateGutmannPasses()
    {
        for (var i = 0; i < 4; i++)
        {
            yield return new FillRandom();
        }

        yield return new FillChar(0x55);
        yield return new FillChar(0xaa);
        // Three-byte patterns repeat across each chunk, for example 92 49 24 92 49 24.
        // FillUserPattern starts every Fill call at the first pattern byte.
        yield return new FillUserPattern([0x92, 0x49, 0x24]);
        yield return new FillUserPattern([0x49, 0x24, 0x92]);
        yield return new FillUserPattern([0x24, 0x92, 0x49]);
        yield return new FillUserPattern([0x00, 0x00, 0x00]);
        yield return new FillUserPattern([0x11, 0x11, 0x11]);
        yield return new FillUserPattern([0x22, 0x22, 0x22]);
        yield return new FillUserPattern([0x33, 0x33, 0x33]);
        yield return new FillUserPattern([0x44, 0x44, 0x44]);
        yield return new FillUserPattern([0x55, 0x55, 0x55]);
        yield return new FillUserPattern([0x66, 0x66, 0x66]);
        yield return new FillUserPattern([0x77, 0x77, 0x77]);
        yield return new FillUserPattern([0x88, 0x88, 0x88]);
        yield return new FillUserPattern([0x99, 0x99, 0x99]);
        yield return new FillUserPattern([0xaa, 0xaa, 0xaa]);
        yield return new FillUserPattern([0xbb, 0xbb, 0xbb]);
        yield return new FillUserPattern([0xcc, 0xcc, 0xcc]);
        yield return new FillUserPattern([0xdd, 0xdd, 0xdd]);
        yield return new FillUserPattern([0xee, 0xee, 0xee]);
        yield return new FillUserPattern([0xff, 0xff, 0xff]);
        yield return new FillUserPattern([0x92, 0x49, 0x24]);
        yield return new FillUserPattern([0x49, 0x24, 0x92]);
        yield return new FillUserPattern([0x24, 0x92, 0x49]);
        yield return new FillUserPattern([0x6d, 0xb6, 0xdb]);
        yield return new FillUserPattern([0xb6, 0xdb, 0x6d]);
        yield return new FillUserPattern([0xdb, 0x6d, 0xb6]);

        // The closing random passes mirror the opening four.
        for (var i = 0; i < 4; i++)
        {
            yield return new FillRandom();
        }
    }
}
