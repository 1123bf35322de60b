using System.Text.Json;
using Syvenia.Core;

namespace ValtaLio;

/// <summary>데이터 폴더의 JSON 파일 읽기·쓰기 (Signing.Json 설정).</summary>
public static class JsonFile
{
    /// <summary>파일이 없으면 default.</summary>
    public static T? Load<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Signing.Json) : default;

    /// <summary>임시 파일에 쓴 뒤 바꿔 끼워, 도중에 꺼져도 반쯤 쓴 파일이 남지 않게 한다.</summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Signing.Json));
        File.Move(tmp, path, true);
    }
}
