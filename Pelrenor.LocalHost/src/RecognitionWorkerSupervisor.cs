/*
 * Supervises an out-of-process recognition worker by first checking its bundle directory against a
 * signed-off manifest, then exchanging newline-delimited JSON frames with the child process and
 * checking the files it writes. VerifyAsync hashes every listed file and walks the directory tree,
 * so the bundle must match the manifest exactly, with no extra or missing files. The frame helpers
 * share one envelope of protocol, type, request id, operation id and payload: SendAsync writes it,
 * and ValidateFrame requires exactly those five members back. Worker outputs are accepted only
 * through ReadReference, which checks each file's name, schema, length and digest before its bytes
 * become artifacts.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelrenor.Application;
namespace Pelrenor.LocalHost;
internal sealed record RecognitionWorkerExecution(string Status,string? ErrorCode,IReadOnlyList<RecognitionRunArtifactBytes>Artifacts);
internal sealed partial class RecognitionWorkerSupervisor
{
    private const string Protocol="pelrenor-recognition-worker.v2";
    private readonly string _bundleRoot;
    private readonly string _stagingRoot;
    private readonly RecognitionShxConsoleSupervisor _shx;
    private readonly SemaphoreSlim _cpu=new(1,1);
    /// <summary>
    /// The SHX console supervisor is rooted two directory levels above the bundle root, resolved to
    /// an absolute path.
    /// </summary>
    public RecognitionWorkerSupervisor(string bundleRoot,string stagingRoot){_bundleRoot=Path.GetFullPath(bundleRoot);_stagingRoot=Path.GetFullPath(stagingRoot);_shx=new(Path.GetFullPath(Path.Combine(_bundleRoot,"..","..")));}
    public Task<RecognitionShxConsoleIdentity> VerifyShxAsync(CancellationToken token)=>_shx.VerifyAsync(token);
    public async Task<RecognitionWorkerIdentity> VerifyAsync(CancellationToken token)
    {
        // The manifest is read with a 2 MiB cap and is excluded from its own file list; its raw
        // bytes are hashed later as part of the returned identity.
        RecognitionWorkerFiles.NoReparse(_bundleRoot); byte[] raw=RecognitionWorkerFiles.Read(Path.Combine(_bundleRoot,"worker-manifest.json"),2*1024*1024);
        using var document=RecognitionWorkerFiles.Json(raw);
        var root=document.RootElement;
        if(root.GetProperty("schema").GetString()!="pelrenor.recognition-worker-manifest.v1"||root.GetProperty("protocol").GetString()!=Protocol)throw new InvalidDataException("recognition_bundle_format");
        // The build id must be exactly 64 lowercase hex characters; uppercase digits are rejected.
        string build=root.GetProperty("build_id").GetString()!; if(!Regex.IsMatch(build,"^[a-f0-9]{64}$"))throw new InvalidDataException("recognition_bundle_identity");
        var expected=new HashSet<string>(StringComparer.Ordinal);
        long total=0;
        var files=root.GetProperty("files"); int count=files.GetArrayLength();
        if(count is<1 or>6000)throw new InvalidDataException("recognition_bundle_limit");
        foreach(var file in files.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            string rel=file.GetProperty("path").GetString()!;
            // Listing the manifest itself, or listing any path twice, fails the file set check.
            if(rel=="worker-manifest.json"||!expected.Add(rel))throw new InvalidDataException("recognition_bundle_file_set");
            string path=RecognitionWorkerFiles.Child(_bundleRoot,rel);
            long length=file.GetProperty("byte_length").GetInt64(); total+=length;
            // Limits are 256 MiB per file and 1 GiB for the running total. Because the total grows
            // before this check, the file that crosses 1 GiB is rejected even if it fits alone.
            if(length<0||length>256*1024*1024||total>1024L*1024*1024)throw new InvalidDataException("recognition_bundle_limit");
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // The computed SHA-256 is lowercased before comparison, so the manifest digest must
            // also be lowercase hex to match.
            if(stream.Length!=length||Convert.ToHexString(await SHA256.HashDataAsync(stream,token).ConfigureAwait(false)).ToLowerInvariant()!=file.GetProperty("sha256").GetString())throw new InvalidDataException("recognition_bundle_digest");
        }
        var actual=new HashSet<string>(StringComparer.Ordinal); var stack=new Stack<string>(); stack.Push(_bundleRoot);
        // An explicit stack walks every subdirectory without recursion, checking each entry with
        // NoReparse. Relative paths use forward slashes so they compare with manifest paths, and
        // the count is capped at 6000 like the manifest list.
        while(stack.Count>0)foreach(string entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
        {token.ThrowIfCancellationRequested();RecognitionWorkerFiles.NoReparse(entry);if(Directory.Exists(entry))stack.Push(entry);else if(entry!=Path.Combine(_bundleRoot,"worker-manifest.json"))actual.Add(Path.GetRelativePath(_bundleRoot,entry).Replace('\\','/'));if(actual.Count>6000)throw new InvalidDataException("recognition_bundle_limit");}
        // The sets must be equal in both directions, and the worker executable must be among the
        // verified files.
        if(!expected.SetEquals(actual)||!expected.Contains("Pelrenor.RecognitionWorker.exe"))throw new InvalidDataException("recognition_bundle_file_set");
        return new(build,RecognitionWorkerFiles.Hash(raw));
    }
    /// <summary>
    /// The opaque id keeps the first 24 characters of the hash of the UTF-8 region id, so equal
    /// region ids always map to the same opaque id.
    /// </summary>
    internal static string OpaqueRegionId(string regionId)=>"region_"+RecognitionWorkerFiles.Hash(Encoding.UTF8.GetBytes(regionId))[..24];
    private static void ReadTextCorrectionArtifacts(string root,StoredRecognitionRun run,JsonElement payload,List<RecognitionRunArtifactBytes>artifacts)
    {
        byte[] resultBytes=ReadReference(root,payload.GetProperty("result"),"result.json","pelrenor.recognition-text-correction.v1");
        using var result=RecognitionWorkerFiles.Json(resultBytes);
        var value=result.RootElement;
        using var configuration=RecognitionWorkerFiles.Json(Encoding.UTF8.GetBytes(run.ConfigurationJson));
        string executionKind=configuration.RootElement.GetProperty("execution_kind").GetString()!;
        // The result, the payload and the stored run must agree on input, config and execution
        // kind. A live run needs a model_request_count of 1 on both sides and any other kind needs
        // 0; replay also needs null usage. Usage is compared as raw JSON text, so formatting
        // differences also fail.
        if(value.GetProperty("schema").GetString()!="pelrenor.recognition-text-correction.v1"||value.GetProperty("input_sha256").GetString()!=run.InputSha256||value.GetProperty("config_sha256").GetString()!=run.ConfigSha256||value.GetProperty("execution_kind").GetString()!=executionKind||payload.GetProperty("execution_kind").GetString()!=executionKind||value.GetProperty("model_request_count").GetInt32()!=(executionKind=="live"?1:0)||payload.GetProperty("model_request_count").GetInt32()!=(executionKind=="live"?1:0)||value.GetProperty("lines").GetArrayLength()!=payload.GetProperty("line_count").GetInt32()||value.GetProperty("usage").GetRawText()!=payload.GetProperty("usage").GetRawText()||(executionKind=="replay"&&value.GetProperty("usage").ValueKind!=JsonValueKind.Null))throw new InvalidDataException("recognition_text_result_identity");
        byte[] request=ReadReference(root,value.GetProperty("request"),"request.json","pelrenor.recognition-model-request.v1");
        byte[] response=ReadReference(root,value.GetProperty("response"),"response.json","pelrenor.recognition-model-response.v1");
        // Only the request digest is cross-checked against the result; the response is checked
        // only against its own reference.
        if(RecognitionWorkerFiles.Hash(request)!=value.GetProperty("request_sha256").GetString())throw new InvalidDataException("recognition_text_request_digest");
        artifacts.Add(RecognitionWorkerFiles.Artifact("result.json",resultBytes));artifacts.Add(RecognitionWorkerFiles.Artifact("request.json",request));artifacts.Add(RecognitionWorkerFiles.Artifact("response.json",response));
    }
    private static object Reference(string path,byte[] bytes,string schema)=>new{path,byte_length=bytes.Length,sha256=RecognitionWorkerFiles.Hash(bytes),schema};
    private static byte[] ReadReference(string root,JsonElement reference,string name,string schema)
    {
        // Each reference must name the expected fixed file and schema, so the worker cannot point
        // at arbitrary paths.
        if(reference.GetProperty("path").GetString()!=name||reference.GetProperty("schema").GetString()!=schema)throw new InvalidDataException("recognition_worker_reference");
        // PNG files may be up to 24 MiB and every other file up to 8 MiB.
        byte[] bytes=RecognitionWorkerFiles.Read(RecognitionWorkerFiles.Child(root,name),name.EndsWith(".png",StringComparison.Ordinal)?24*1024*1024:8*1024*1024);
        if(bytes.Length!=reference.GetProperty("byte_length").GetInt64()||RecognitionWorkerFiles.Hash(bytes)!=reference.GetProperty("sha256").GetString())throw new InvalidDataException("recognition_worker_reference_digest");
        // PNG header checks run only when the expected schema is image/png, whatever the file
        // extension.
        if(schema=="image/png")ValidatePng(bytes);return bytes;
    }
    private static void ValidatePng(byte[] bytes)
    {
        // The first 8 bytes must be the PNG signature, and the first chunk type at offset 12,
        // after its 4-byte length, must be IHDR.
        if(bytes.Length<24||!bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})||!bytes.AsSpan(12,4).SequenceEqual("IHDR"u8))throw new InvalidDataException("recognition_image_format");
        uint width=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16,4)),height=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20,4));
        // Width and height are read big-endian from IHDR. For example, 4000×5000 is exactly
        // 20,000,000 pixels and passes, while 8192×2442 is 20,004,864 and is rejected.
        if(width is <1 or >8192||height is <1 or >16384||(long)width*height>20_000_000)throw new InvalidDataException("recognition_image_budget");
    }
    private static void CollectDiagnostics(string root,List<RecognitionRunArtifactBytes> artifacts)
    {
        // Only names not already collected are added, and files that are absent, unreadable or
        // denied are skipped. Collection therefore adds what it can without throwing for those I/O
        // errors.
        foreach(string name in new[]{"geometry.json","source.json","config.json","request.json","response.json","replay.json","image-initial.png","render-initial.json","ocr-initial.json","render-scaled.json","shx-candidates.json"})
            if(!artifacts.Any(x=>x.Descriptor.Name==name))
                try{string file=RecognitionWorkerFiles.Child(root,name);if(File.Exists(file))artifacts.Add(RecognitionWorkerFiles.Artifact(name,RecognitionWorkerFiles.Read(file,name.EndsWith(".png",StringComparison.Ordinal)?24*1024*1024:8*1024*1024)));}
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
    }
    /// <summary>
    /// Kills the whole process tree and waits at most 3 seconds. InvalidOperationException, raised
    /// when there is no process to query, is ignored.
    /// </summary>
    private static void Stop(Process child){try{if(!child.HasExited){child.Kill(true);child.WaitForExit(3000);}}catch(InvalidOperationException){}}
    /// <summary>
    /// Valid codes start with a lowercase letter followed by up to 80 lowercase letters, digits or
    /// underscores (81 characters at most). Anything else, including null, becomes
    /// worker_invalid_output.
    /// </summary>
    private static string SafeCode(string? code)=>code!=null&&Regex.IsMatch(code,"^[a-z][a-z0-9_]{0,80}$")?code:"worker_invalid_output";
    private static async Task SendAsync(Process child,string type,string requestId,string operationId,object payload,CancellationToken token)
    {
        // Each frame is one serialized line with the same five members that ValidateFrame
        // requires. The flush makes the child receive the line without waiting for more output.
        await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new{protocol=Protocol,type,request_id=requestId,operation_id=operationId,payload}).AsMemory(),token).ConfigureAwait(false);
        await child.StandardInput.FlushAsync(token).ConfigureAwait(false);
    }
    private static void ValidateFrame(JsonElement frame,string type,string requestId,string operationId)
    {
        if(frame.GetProperty("protocol").GetString()!=Protocol||frame.GetProperty("type").GetString()!=type||frame.GetProperty("request_id").GetString()!=requestId||frame.GetProperty("operation_id").GetString()!=operationId||frame.EnumerateObject().Count()!=5||frame.GetProperty("payload").ValueKind!=JsonValueKind.Object)throw new InvalidDataException("recognition_worker_protocol");
    }
    private static async Task<JsonElement> ReadFrameAsync(Stream stream,CancellationToken token)
    {
        using var bytes=new MemoryStream();var one=new byte[1];
        // Reading one byte at a time means the stream is never consumed past the newline that ends
        // this frame, so the next frame stays intact.
        while(await stream.ReadAsync(one,token).ConfigureAwait(false)!=0)
        {
            if(one[0]=='\n'){using var document=RecognitionWorkerFiles.Json(bytes.ToArray());return document.RootElement.Clone();}
            // The body may be at most 65,536 bytes, not counting the newline. End of stream before
            // a newline is treated as an error, not as a partial frame.
            if(bytes.Length>=65_536)throw new InvalidDataException("recognition_worker_frame_size");
            bytes.WriteByte(one[0]);
        }
        throw new InvalidDataException("recognition_worker_eof");
    }
    private static async Task DrainAsync(Stream stream,CancellationToken token)
    {
        var bytes=new byte[4096];long total=0;int read;
        while((read=await stream.ReadAsync(bytes,token).ConfigureAwait(false))!=0)
        {
            // Standard error is read to its end and discarded; more than 1 MiB in total (1,048,577
            // bytes or more) throws.
            total+=read;if(total>1024*1024)throw new InvalidDataException("recognition_worker_stderr_limit");
        }
    }
}
