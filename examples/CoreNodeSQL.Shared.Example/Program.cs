/*
 * Encodes each command-line argument as a numbered SQL parameter and frames the batch into an
 * in-memory stream with the shared protocol. It then reads the frame back and prints each
 * parameter's name, type and value. Before that, it prints the library's display version and
 * prunes bundle extraction directories, keeping three.
 */
using System.Globalization;
using CoreNodeSQL.Shared;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/CoreNodeSQL.Shared.Example -- <value> [<value> ...]");
    return 1;
}

Console.WriteLine($"CoreNodeSQL.Shared {BinaryBuildInfo.GetDisplayVersion(typeof(Protocol).Assembly)}");

BundleExtractionMaintenance.PrepareAndPrune(
    "CoreNodeSQL",
    3,
    Console.WriteLine,
    (message, ex) => Console.WriteLine($"{message} {ex.Message}"));

var writer = new PayloadWriter().WriteInt32(args.Length);
for (var i = 0; i < args.Length; i++)
{
    // Tries a 64-bit integer first, then a double, else keeps text: "42" becomes a long, "4.5" a
    // double, "abc" a string. The invariant culture makes "4.5" parse the same on any locale.
    object value = long.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ? whole
        : double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? real
        : args[i];
    SqlParameter.FromObject($"@p{i + 1}", value).WriteTo(writer);
}

using var stream = new MemoryStream();
await Protocol.SendMessageAsync(stream, default, writer.ToArray());
stream.Position = 0;
// The message type is discarded, and the frame written just above is assumed to be complete.
var (_, payload) = (await Protocol.ReadMessageAsync(stream))!.Value;

var reader = new PayloadReader(payload);
var count = reader.ReadInt32();
for (var i = 0; i < count; i++)
{
    var parameter = SqlParameter.ReadFrom(reader);
    object? parameterValue = parameter.Type switch
    {
        ColumnType.Integer => parameter.IntegerValue,
        ColumnType.Real => parameter.RealValue,
        _ => parameter.TextValue
    };
    Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{parameter.Name} {parameter.Type} {parameterValue}"));
}

return 0;
