/*
 * Keeps a JSON settings file whose root object holds a "translation" object, which in turn holds a
 * "quick_translation" object; by default the file is Documents\Pelrenor\pelrenor.p1.json.
 * EnsureDefaultConfig creates the file or any missing node and sets Configured on existing quick
 * settings, rewriting the file only when something changed. LoadTranslatorConfig runs that check
 * before handing the path to TranslatorConfig.LoadFromP1Config. SaveQuickSettings merges new quick
 * settings into whatever the file already holds. Every write goes through WriteRootAtomically,
 * which builds a temporary file and then swaps it in.
 */
using System.Text;
using System.Text.Json;
using Pelrenor.Core.Translation;
namespace Pelrenor.Plugin.AutoCAD.QuickTranslation;
public sealed class QuickTranslationConfigStore
{ static readonly JsonSerializerOptions JsonOptions=new() { PropertyNameCaseInsensitive=true, WriteIndented=true };
public QuickTranslationConfigStore(string? configPath=null)
 { string docs=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); ConfigPath=configPath??Path.Combine(docs,"Pelrenor","pelrenor.p1.json"); }
public string ConfigPath { get; }
/// <summary>
/// Any failure in EnsureDefaultConfig reaches the caller as an InvalidOperationException, and the
/// loader is never called.
/// </summary>
public TranslatorConfig LoadTranslatorConfig() { EnsureDefaultConfig(); return TranslatorConfig.LoadFromP1Config(ConfigPath); }
public QuickTranslationSettings LoadQuickSettings() => LoadTranslatorConfig().QuickTranslation;
public void EnsureDefaultConfig()
 { try { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)??"."); if(!File.Exists(ConfigPath)) { WriteRootAtomically(new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase){["translation"]=SerializeToElement(TranslatorConfig.Default)}); return; }
 using JsonDocument document=JsonDocument.Parse(File.ReadAllText(ConfigPath,Encoding.UTF8)); if(document.RootElement.ValueKind!=JsonValueKind.Object) throw new JsonException("配置文件根节点不是 JSON 对象。");
 // Clone lets each value outlive the disposed document. The case-insensitive keys make
 // "Translation" match "translation", but two names that differ only in case make ToDictionary
 // throw.
 var root=document.RootElement.EnumerateObject().ToDictionary(property=>property.Name,property=>property.Value.Clone(),StringComparer.OrdinalIgnoreCase);
 if(!root.TryGetValue("translation",out JsonElement translation)) { root["translation"]=SerializeToElement(TranslatorConfig.Default); WriteRootAtomically(root); return; }
 if(translation.ValueKind!=JsonValueKind.Object) throw new JsonException("translation 节点不是 JSON 对象。");
 var translationRoot=translation.EnumerateObject().ToDictionary(property=>property.Name,property=>property.Value.Clone(),StringComparer.OrdinalIgnoreCase); bool changed=false;
 // Missing settings get defaults; settings with Configured false are rewritten with Configured
 // true; settings already configured leave changed false and nothing is written.
 if(!translationRoot.TryGetValue("quick_translation",out JsonElement quickValue)) { translationRoot["quick_translation"]=SerializeToElement(new QuickTranslationSettings()); changed=true; }
 else { if(quickValue.ValueKind!=JsonValueKind.Object) throw new JsonException("quick_translation 节点不是 JSON 对象。"); var old=JsonSerializer.Deserialize<QuickTranslationSettings>(quickValue,JsonOptions)??throw new JsonException("quick_translation 无法解析。"); if(!old.Configured) { translationRoot["quick_translation"]=SerializeToElement(old with { Configured=true }); changed=true; } }
 // Only the translation node is replaced, so other root properties are kept.
 if(!changed) return; root["translation"]=SerializeToElement(translationRoot); WriteRootAtomically(root); }
 catch(JsonException exception) { throw new InvalidOperationException($"配置文件格式损坏：{ConfigPath}。请打开设置并重新保存。",exception); }
 catch(UnauthorizedAccessException exception) { throw new InvalidOperationException($"无法创建或更新配置文件：{ConfigPath}。请检查文件夹写入权限。",exception); }
 catch(IOException exception) { throw new InvalidOperationException($"无法创建或更新配置文件：{ConfigPath}。请检查文件是否被占用。",exception); } }
public void SaveQuickSettings(QuickTranslationSettings settings)
 { Throw.IfNull(settings,nameof(settings)); Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)??"."); var root=new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase);
 // If the file is not valid JSON, root stays empty and the file is overwritten with only the
 // translation node.
 if(File.Exists(ConfigPath)) { try { using var document=JsonDocument.Parse(File.ReadAllText(ConfigPath,Encoding.UTF8)); foreach(var property in document.RootElement.EnumerateObject()) root[property.Name]=property.Value.Clone(); } catch(JsonException) { } }
 var translation=new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase);
 // A translation value that is not an object is dropped and rebuilt from scratch.
 if(root.TryGetValue("translation",out JsonElement current)&&current.ValueKind==JsonValueKind.Object) foreach(var property in current.EnumerateObject()) translation[property.Name]=property.Value.Clone();
 using var settingsDoc=JsonDocument.Parse(JsonSerializer.Serialize(settings,JsonOptions)); translation["quick_translation"]=settingsDoc.RootElement.Clone();
 using var translationDoc=JsonDocument.Parse(JsonSerializer.Serialize(translation,JsonOptions)); root["translation"]=translationDoc.RootElement.Clone(); WriteRootAtomically(root); }
/// <summary>
/// Serializes to text and parses it back; Clone keeps the element valid after the document is
/// disposed.
/// </summary>
static JsonElement SerializeToElement<T>(T value) { using var document=JsonDocument.Parse(JsonSerializer.Serialize(value,JsonOptions)); return document.RootElement.Clone(); }
/// <summary>
/// The GUID gives each call its own temporary file beside the target. File.Replace is used when the
/// target exists (a null backup path keeps no copy), and File.Move otherwise. The finally block
/// removes the temporary file only if the swap never happened.
/// </summary>
void WriteRootAtomically(IReadOnlyDictionary<string,JsonElement> root)
 { string temporary=ConfigPath+'.'+Guid.NewGuid().ToString("N")+".tmp"; try { File.WriteAllText(temporary,JsonSerializer.Serialize(root,JsonOptions),Encoding.UTF8); if(File.Exists(ConfigPath)) File.Replace(temporary,ConfigPath,null); else File.Move(temporary,ConfigPath); } finally { if(File.Exists(temporary)) File.Delete(temporary); } }
}
