/*
 * Maps culture names and user choices to one of the nine codes in Codes and looks up UI strings in
 * a JSON catalog embedded in the assembly. The catalog is read once, when the class is first used,
 * and a missing or unreadable resource throws at that point. Text and Map resolve the code before
 * the lookup and fall back to the key itself or to an empty map.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
namespace SYVIREN.Product;
internal static class ProductLanguage{internal static readonly string[] Codes=["en","ko","ja","zh-Hans","zh-Hant","es","fr","de","pt"];
internal static string SystemCode=>Resolve(CultureInfo.CurrentUICulture.Name);
/// <summary>
/// Underscores and case are normalized first, so "zh_TW" becomes "zh-tw" and maps to "zh-Hant",
/// "pt-BR" is cut to "pt", and an unlisted code such as "it" falls back to "en". An empty value or
/// "auto" uses the current UI culture.
/// </summary>
internal static string Resolve(string? value){var code=(value??"").Replace('_','-').ToLowerInvariant();if(code=="auto"||code.Length==0)code=CultureInfo.CurrentUICulture.Name.ToLowerInvariant();if(code.StartsWith("zh")){return code.Contains("hant")||code is "zh-tw" or "zh-hk" or "zh-mo"?"zh-Hant":"zh-Hans";}var separator=code.IndexOf('-');if(separator>=0)code=code[..separator];foreach(var supported in Codes)if(supported.Equals(code,System.StringComparison.OrdinalIgnoreCase))return supported;return "en";}
/// <summary>
/// Null, blank or "auto" stay "auto" so the stored choice keeps following the system.
/// </summary>
internal static string Preference(string? value)=>string.IsNullOrWhiteSpace(value)||value.Equals("auto",System.StringComparison.OrdinalIgnoreCase)?"auto":Resolve(value);
internal static string NativeName(string code)=>code switch{"ko"=>"한국어","ja"=>"日本語","zh-Hans"=>"简体中文","zh-Hant"=>"繁體中文","es"=>"Español","fr"=>"Français","de"=>"Deutsch","pt"=>"Português",_=>"English"};
internal static string BrowserCode(string code)=>Resolve(code)switch{"en"=>"en-US","ko"=>"ko-KR","ja"=>"ja-JP","zh-Hans"=>"zh-CN","zh-Hant"=>"zh-TW","es"=>"es-ES","fr"=>"fr-FR","de"=>"de-DE","pt"=>"pt-BR",_=>"en-US"};
/// <summary>
/// A missing translation returns the key unchanged.
/// </summary>
internal static string Text(string key,string code){if(key=="Talk")key="Talk with LK";return Catalog.TryGetValue(Resolve(code),out var values)&&values.TryGetValue(key,out var value)?value:key;}
/// <summary>
/// The catalog entries are copied, so edits to the returned map leave the catalog as it was.
/// </summary>
internal static Dictionary<string,string> Map(string code){var map=Catalog.TryGetValue(Resolve(code),out var values)?new Dictionary<string,string>(values):new Dictionary<string,string>();map["Talk"]=Text("Talk with LK",code);return map;}
static Dictionary<string,Dictionary<string,string>> Load(){using var stream=typeof(ProductLanguage).Assembly.GetManifestResourceStream("SYVIREN.product.catalog.json")??throw new System.InvalidOperationException("The product language catalog is missing.");return JsonSerializer.Deserialize<Dictionary<string,Dictionary<string,string>>>(stream)??throw new InvalidDataException("The product language catalog is invalid.");}
static readonly Dictionary<string,Dictionary<string,string>> Catalog=Load();}
