/*
 * Reads and writes JSON with one fixed options set, so equal objects always give equal bytes.
 * Missing or null required values are refused when reading.
 */
using System.Text.Json;

namespace IxsaTra.Launcher;

public static class Json
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    public static T Read<T>(byte[] bytes)
    {
        try { return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("Пустой JSON-документ"); }
        catch (JsonException e) { throw new InvalidDataException("Некорректный JSON-документ", e); }
    }
    public static byte[] Bytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options);
}
