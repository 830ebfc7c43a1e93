/*
 * Orders release version strings by semantic-version precedence. Compare parses both sides with
 * Parse, which rejects malformed or overlong strings, then compares the three core numbers and
 * then the pre-release identifiers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BririRo.Update;

public static class ReleaseVersion{
  private static (int[] Core,string[] Prerelease)Parse(string version){
    if(version.Length>80||!Regex.IsMatch(version,
      @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$"))
      throw new InvalidDataException("更新版本号无效。");
    // Splits only at the first '-', so "1.2.0-rc-1.2" gives core "1.2.0" and pre-release
    // identifiers "rc-1" and "2".
    var parts=version.Split('-',2);
    try{
      return(parts[0].Split('.').Select(int.Parse).ToArray(),
             parts.Length==2?parts[1].Split('.'):Array.Empty<string>());
    }catch(OverflowException){throw new InvalidDataException("更新版本号超出范围。");}
  }

  /// Semantic-version precedence, including SemVer pre-release ordering.
  public static int Compare(string a,string b){
    var x=Parse(a);var y=Parse(b);
    for(var i=0;i<3;i++)if(x.Core[i]!=y.Core[i])return x.Core[i].CompareTo(y.Core[i]);
    // A release ranks above its pre-releases, so 1.0.0 compares greater than 1.0.0-beta.
    if(x.Prerelease.Length==0||y.Prerelease.Length==0)
      return(x.Prerelease.Length==0?1:0).CompareTo(y.Prerelease.Length==0?1:0);
    for(var i=0;i<Math.Min(x.Prerelease.Length,y.Prerelease.Length);i++){
      var left=long.TryParse(x.Prerelease[i],out var ln);
      var right=long.TryParse(y.Prerelease[i],out var rn);
      // Numeric identifiers compare as numbers and rank below alphanumeric ones; otherwise the
      // comparison is ordinal.
      var result=left&&right?ln.CompareTo(rn):left!=right?left?-1:1
        :string.CompareOrdinal(x.Prerelease[i],y.Prerelease[i]);
      if(result!=0)return result;
    }
    // With an equal common prefix, more identifiers wins, so 1.0.0-a ranks below 1.0.0-a.1.
    return x.Prerelease.Length.CompareTo(y.Prerelease.Length);
  }
}
