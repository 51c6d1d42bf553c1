/*
 * Builds a hashed record of a user's confirmed adoption of a recognized CAD source preview,
 * together with the value types it relies on. Create rejects the adoption unless the preview,
 * plan, client, display session, current remeasurement and timing all agree. It then seals the
 * record with a SHA-256 over a length-prefixed canonical string built by SourcePreviewCanonical.
 * The remaining records check CAD coordinates, bounds, text styles and protected text runs.
 */
using System.Security.Cryptography;
using System.Text;
namespace Pelrenor.Domain;
/// <summary>
/// Any failed check throws a single ArgumentException. The record is first built with an empty
/// AdoptionSha256 and then copied with the computed hash. ComputeHash never reads AdoptionSha256,
/// so recomputing it on the finished record gives the stored value. The preview window is
/// half-open: now equal to CreatedAt passes, now equal to ExpiresAt fails.
/// </summary>
public sealed record CadRecognizedSourceAdoption(string Id,string DocumentId,string OperationId,string ClientInstanceId,string PreviewId,string PreviewSha256,string DisplaySessionId,string PlanId,string PlanSha256,string GeometrySha256,DateTimeOffset RemeasuredAt,DateTimeOffset ConfirmedAt,string AdoptionSha256){public static CadRecognizedSourceAdoption Create(CadRecognizedSourcePlan plan,CadRecognizedSourcePreview preview,string id,string operationId,string clientInstanceId,string sessionId,string expectedPreviewSha256,bool userConfirmed,CadRecognizedSourceMeasurement current,DateTimeOffset now){CadRecognizedSourcePreview.IdValue(id);CadRecognizedSourcePreview.IdValue(operationId);CadRecognizedSourcePreview.ValidateMeasurement(plan,current,now);if(!userConfirmed||preview.PreviewSha256!=CadRecognizedSourcePreview.ComputeHash(preview)||preview.PreviewSha256!=expectedPreviewSha256||preview.PlanSha256!=plan.PlanSha256||preview.PlanId!=plan.Id||preview.ClientInstanceId!=clientInstanceId||preview.DisplayKind!="autocad_transient"||preview.DisplaySessionId!=sessionId||now<preview.CreatedAt||now>=preview.ExpiresAt||current.Rows.Any(x=>x.Collisions.Any(c=>c.Blocking))||CadRecognizedSourcePreview.GeometryHash(current)!=preview.GeometrySha256){throw new ArgumentException("The displayed whole-region preview is stale, blocked, or unconfirmed.");}var value=new CadRecognizedSourceAdoption(id,plan.DocumentId,operationId,clientInstanceId,preview.Id,preview.PreviewSha256,sessionId,plan.Id,plan.PlanSha256,preview.GeometrySha256,current.MeasuredAt,now,"");return value with{AdoptionSha256=ComputeHash(value)};}
/// <summary>
/// The version tag comes first, and fields are added in a fixed order; reordering them changes
/// every hash.
/// </summary>
public static string ComputeHash(CadRecognizedSourceAdoption a){var c=new SourcePreviewCanonical();c.Add("pelrenor-recognized-source-adoption.v1");foreach(var value in new[]{a.Id,a.DocumentId,a.OperationId,a.ClientInstanceId,a.PreviewId,a.PreviewSha256,a.DisplaySessionId,a.PlanId,a.PlanSha256,a.GeometrySha256}){c.Add(value);}c.Time(a.RemeasuredAt);c.Time(a.ConfirmedAt);return c.Hash();}}
/// <summary>
/// Each piece is written as its length, a colon, then the text, so "a"+"bc" gives "1:a2:bc" and
/// "ab"+"c" gives "2:ab1:c", and boundaries can't blur. Number writes the raw bits as 16 hex
/// digits, for example 1.0 becomes "16:3ff0000000000000". It maps both zeros to 0L, so -0.0 and 0.0
/// hash alike. Time converts to UTC first, so one instant given with different offsets hashes the
/// same.
/// </summary>
internal sealed class SourcePreviewCanonical{private readonly StringBuilder _value=new();public void Add(string s){_value.Append(s.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(s);}public void Integer(long n)=>Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture));public void Number(double n)=>Add((n==0?0L:BitConverter.DoubleToInt64Bits(n)).ToString("x16",System.Globalization.CultureInfo.InvariantCulture));public void Point(CadVector3 p){Number(p.X);Number(p.Y);Number(p.Z);}public void Time(DateTimeOffset t)=>Add(t.ToUniversalTime().ToString("O",System.Globalization.CultureInfo.InvariantCulture));public string Hash()=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_value.ToString()))).ToLowerInvariant();}
/// <summary>
/// Because this derives from ArgumentException, handlers that catch ArgumentException also catch
/// it.
/// </summary>
public sealed class CadSourceChangedException:ArgumentException{public CadSourceChangedException(string message):base(message){}}
/// <summary>
/// NaN and either infinity are rejected, and fieldName is reported as the parameter name.
/// </summary>
public sealed record CadVector3(double X,double Y,double Z){public void Validate(string fieldName){if(!double.IsFinite(X)||!double.IsFinite(Y)||!double.IsFinite(Z)){throw new ArgumentException(fieldName+" must contain finite coordinates.",fieldName);}}}
/// <summary>
/// Nulls are checked before calling Validate. Equal min and max on an axis is allowed, so flat or
/// point bounds pass.
/// </summary>
public sealed record CadBounds3(CadVector3 Min,CadVector3 Max){public void Validate(){ArgumentNullException.ThrowIfNull(Min);ArgumentNullException.ThrowIfNull(Max);Min.Validate(nameof(Min));Max.Validate(nameof(Max));if(Min.X>Max.X||Min.Y>Max.Y||Min.Z>Max.Z){throw new ArgumentException("CAD bounds minimum cannot exceed maximum.");}}}
/// <summary>
/// A height of zero passes but a width factor must be positive. Color and Alignment may be empty
/// but not null.
/// </summary>
public sealed record CadTextStyleSnapshot(string StyleName,double Height,double WidthFactor,string Color,string Alignment){public void Validate(){if(string.IsNullOrWhiteSpace(StyleName)||StyleName.Length>256){throw new ArgumentException("CAD text style name is invalid.",nameof(StyleName));}if(!double.IsFinite(Height)||Height<0){throw new ArgumentOutOfRangeException(nameof(Height));}if(!double.IsFinite(WidthFactor)||WidthFactor<=0){throw new ArgumentOutOfRangeException(nameof(WidthFactor));}if(Color is null||Color.Length>128){throw new ArgumentException("CAD color is invalid.",nameof(Color));}if(Alignment is null||Alignment.Length>128){throw new ArgumentException("CAD alignment is invalid.",nameof(Alignment));}}}
/// <summary>
/// The private constructor forces creation through Create. Create passes token and kind to
/// ProtectedRun.Create and discards its result. Kind is stored trimmed but the token is not. The
/// original text must be 1 to 4096 characters with no NUL.
/// </summary>
public sealed record CadProtectedRun{private CadProtectedRun(string token,string kind,string originalText)=>(Token,Kind,OriginalText)=(token,kind,originalText);public static CadProtectedRun Create(string token,string kind,string originalText){ProtectedRun.Create(token,kind);if(string.IsNullOrEmpty(originalText)||originalText.Length>4096||originalText.IndexOf('\0')>=0){throw new ArgumentException("Protected CAD source text is invalid.",nameof(originalText));}return new(token,kind.Trim(),originalText);} public string Token{get;} public string Kind{get;} public string OriginalText{get;}}
