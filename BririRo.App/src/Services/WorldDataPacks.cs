/*
 * Records describing a world's data packs, a planned data pack install and its result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BririRo.Update;

namespace BririRo.App.Services;

public sealed record WorldDataPack(string Filename, long Bytes);

public sealed record DataPackPlan(
    string Archive,string Filename,string Sha256,long Bytes,int Format,int MinFormat,int MaxFormat,
    string Description,PackFormatRange? ModernFormats=null)
{
    /// <summary>
    /// Uses ModernFormats when set. Otherwise equal bounds give one number, e.g. 10, and unequal
    /// bounds give a range, e.g. "10–15".
    /// </summary>
    public string Label=>Filename+" · 数据包格式 "
        +(ModernFormats?.ToString()??MinFormat+(MinFormat==MaxFormat?"":"–"+MaxFormat));
}
public sealed record DataPackInstallResult(string Destination,string Backup);
