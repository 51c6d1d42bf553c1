namespace Pelrenor.Application;

/// <summary>
/// 描述复核运行生成的一份审核物。
/// </summary>
/// <param name="Name">审核物名称。</param>
/// <param name="MediaType">审核物的媒体类型。</param>
/// <param name="ByteLength">审核物的字节长度。</param>
/// <param name="Sha256">审核物的 SHA-256 校验值。</param>
public sealed record RecognitionRunArtifact(
    string Name,
    string MediaType,
    long ByteLength,
    string Sha256);

/// <summary>
/// 审核物的描述与字节内容。
/// </summary>
/// <param name="Descriptor">审核物描述。</param>
/// <param name="Bytes">对应的原始字节。</param>
public sealed record RecognitionRunArtifactBytes(
    RecognitionRunArtifact Descriptor,
    byte[] Bytes);
