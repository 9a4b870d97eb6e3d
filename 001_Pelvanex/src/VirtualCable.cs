/*
 * Names the virtual audio cable devices Pelvanex listens on and checks a downloaded driver package
 * against a fixed SHA-256 digest.
 */
using System; using System.Security.Cryptography; namespace Pelvanex;
public static class VirtualCable {
    /// <summary>VB-CABLE 落在官网的固定地址上，版本号就在文件名里。</summary>
    public const string PackageUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack45.zip";
    /// <summary>
    /// Convert.ToHexString gives upper-case hex, so the comparison ignores case to match this
    /// lower-case digest.
    /// </summary>
    public const string PackageSha256 = "b950e39f01af1d04ea623c8f6d8eb9b6ea5c477c637295fabf20631c85116bfb";

    /// <summary>把会议软件的输出切到这两个名字上，Pelvanex 就监听它们。</summary>
    public const string InputName = "CABLE Input";
    public const string OutputName = "CABLE Output";

    /// <summary>包本身的哈希，不是开箱后任何一个文件的。</summary>
    public static bool Verify(byte[] package)
        => Convert.ToHexString(SHA256.HashData(package))
                  .Equals(PackageSha256, StringComparison.OrdinalIgnoreCase);
}
