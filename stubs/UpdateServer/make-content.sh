#!/bin/sh
# Makes the generated files of the update server stand-in's content folder: assetDatas.bin (a BinaryFormatter
# Dictionary<string, string> from each asset's path under content/ to its MD5, plus UploadDate), and
# Version-Windows/LastVersion.zip for the downloader (LastVersion/compression.json and versionData.json).
# Usage: stubs/UpdateServer/make-content.sh [upload date]   (needs mono-devel's mcs)
set -e
content=$(cd "$(dirname "$0")/content" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cat > "$work/MakeContent.cs" <<'CS'
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

static class MakeContent
{
    static void Main(string[] args)
    {
        string root = args[0], date = args[1];
        var assetDatas = new Dictionary<string, string>();
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string key = file.Substring(root.Length + 1).Replace('\\', '/');
            if (key == "assetDatas.bin" || key == "versionData.json" || key.StartsWith("Version-Windows/")) continue;
            using (var md5 = MD5.Create()) assetDatas[key] = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }
        assetDatas["UploadDate"] = date;
        using (var stream = File.Create(Path.Combine(root, "assetDatas.bin"))) new BinaryFormatter().Serialize(stream, assetDatas);

        string zip = Path.Combine(root, "Version-Windows", "LastVersion.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(root, "versionData.json"), "LastVersion/versionData.json");
            using (var writer = new StreamWriter(archive.CreateEntry("LastVersion/compression.json").Open()))
                writer.Write("{ \"versionData.json\": \"/versionData.json\" }");
        }
    }
}
CS
mcs -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -out:"$work/MakeContent.exe" "$work/MakeContent.cs"
mono "$work/MakeContent.exe" "$content" "${1:-$(date -u +%Y-%m-%dT%H:%M:%SZ)}"
