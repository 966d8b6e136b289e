/*
 * Supplies the labels, categories, storage and identity rules behind a binding-rebind screen.
 * BindingPresentation turns action and part identifiers into readable names and groups, with fixed
 * wording for native actions and a label-based fallback for others. BindingStore keeps
 * key-to-control-path entries in memory under size caps, loads them from a versioned XML file and
 * saves them back through a temporary file. BindingIdentity builds the store keys, decides whether
 * two bindings can share a control, and hashes text into hex tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PrisaDex.Rebind {
    internal static class BindingPresentation {
        /// <summary>
        /// A null or empty path also counts as mouse/keyboard; the prefix test ignores case.
        /// </summary>
        internal static bool IsMouseKeyboardPath(string path) { return string.IsNullOrEmpty(path) || path.StartsWith("<Keyboard>/",StringComparison.OrdinalIgnoreCase) || path.StartsWith("<Mouse>/",StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Inserts a space at each lowercase-to-uppercase boundary, so "HotbarOne" becomes "Hotbar
        /// One"; null yields an empty string.
        /// </summary>
        internal static string Pretty(string value) { return Regex.Replace(value ?? "", "([a-z])([A-Z])", "$1 $2"); }
        internal static string Name(string action, string part, bool native, string label) {
            // Non-native entries ignore the action and use the supplied label, with any part
            // appended after " / ".
            if (!native) return Pretty(label) + (string.IsNullOrEmpty(part) ? "" : " / " + Pretty(part));
            if (action=="CameraRotate" && (part=="negative"||part=="positive")) return part=="negative"?"Camera left":"Camera right";
            if (action=="CameraZoom" && (part=="negative"||part=="positive")) return part=="negative"?"Zoom out":"Zoom in";
            // Here the part is appended as given, without Pretty spacing.
            if ((action=="Move"||action=="Navigate") && !string.IsNullOrEmpty(part)) return (action=="Move"?"Move ":"Navigate ")+part;
            // Substring(9) drops the nine characters of "SpellSlot", so "SpellSlot3" gives "Select
            // spell 3".
            if (action.StartsWith("SpellSlot",StringComparison.Ordinal)) return "Select spell "+action.Substring(9);
            // Falls back to the Names table, then to spaced-out action text; for example "Map"
            // with part "upArrow" gives "Toggle map / up Arrow".
            string n; return (Names.TryGetValue(action,out n)?n:Pretty(action)) + (string.IsNullOrEmpty(part)?"" : " / "+Pretty(part));
        }
        /// <summary>
        /// Tests run in order and the first match wins; any native action not listed, such as
        /// "Inventory" or "Map", falls to "Menus &amp; interface".
        /// </summary>
        internal static string Category(string action,string map,bool native,string category) {
            if (!native) return string.IsNullOrWhiteSpace(category)?"Mod controls":Pretty(category);
            if (action.StartsWith("Camera",StringComparison.Ordinal)||action=="Look") return "Camera";
            if (action=="Move"||action=="Stationary"||action=="ToggleRun") return "Movement";
            if (action=="PetAndAllyFocus") return "Party & pet";
            if (action.StartsWith("Fire",StringComparison.Ordinal)||action.StartsWith("SpellSlot",StringComparison.Ordinal)||action=="Rage"||action=="SpellWheel"||action=="CycleWeapon") return "Combat & spells";
            if (action.StartsWith("Hotbar",StringComparison.Ordinal)||action=="ToggleItems"||action=="SortInventory"||action=="QuickMoveItems"||action=="LockItems"||action=="Interact"||action=="AltInteract") return "Items & interaction";
            return "Menus & interface";
        }
        /// <summary>
        /// Lookup is ordinal and case-sensitive, so keys must match action names exactly.
        /// </summary>
        static readonly Dictionary<string,string> Names=new Dictionary<string,string>(StringComparer.Ordinal){
            {"Fire1","Attack / interact"},{"Fire2","Cast spell"},{"RightClick","Secondary click"},{"Interact","Interact"},
            {"Rage","Activate rage"},{"CycleWeapon","Switch weapon"},{"Stationary","Stand still"},{"Map","Toggle map"},
            {"HotbarOne","Hotbar 1"},{"HotbarTwo","Hotbar 2"},{"HotbarThree","Hotbar 3"},{"HotbarFour","Hotbar 4"},
            {"ToggleRun","Toggle running"},{"ToggleItems","Show item labels"},{"SpellWheel","Open spell wheel"},{"PetAndAllyFocus","Focus pet / ally"},
            {"CameraZoom","Camera zoom"},{"CameraRotate","Camera rotation"},{"Cancel","Back / cancel"},{"ScrollWheel","Scroll"},
            {"Click","Confirm click"},{"RightToggle","Next tab"},{"LeftToggle","Previous tab"},{"Navigate","Menu navigation"},
            {"Submit","Confirm selection"},{"Point","Pointer position"},{"Look","Aim / pointer"},{"SortInventory","Sort inventory"},
            {"QuickMoveItems","Quick move / sell items"},{"LockItems","Lock items"},{"AltInteract","Alternate interaction"},
            {"Skills","Stats & skills"},{"Spellbook","Spellbook"},{"Quest","Quest journal"},{"Inventory","Inventory"},{"Menu","Pause menu"},{"Move","Movement"}};
    }
    public sealed class BindingStore {
        readonly string file; readonly Dictionary<string,string> values=new Dictionary<string,string>(StringComparer.Ordinal);
        public BindingStore(string file){this.file=file;}
        public int Count { get { return values.Count; } }
        public bool TryGet(string key,out string path){return values.TryGetValue(key,out path);}
        /// <summary>
        /// Keys must be 1 to 600 characters and paths non-null and at most 512; a new key is
        /// refused once 4096 entries exist, but an existing key can still be overwritten.
        /// </summary>
        public void Set(string key,string path){if(string.IsNullOrEmpty(key)||key.Length>600||path==null||path.Length>512||!values.ContainsKey(key)&&values.Count>=4096)throw new ArgumentException("Invalid binding entry");values[key]=path;}
        public void Remove(string key){values.Remove(key);}
        /// <summary>
        /// A missing file leaves current entries untouched. Entries are collected in a separate
        /// dictionary, so any invalid or duplicate key throws before existing values are replaced.
        /// DTDs and external resolution are off and the document is capped at 2,000,000 characters.
        /// </summary>
        public void Load(){ if(!File.Exists(file))return; var settings=new XmlReaderSettings(); settings.DtdProcessing=DtdProcessing.Prohibit; settings.XmlResolver=null; settings.MaxCharactersInDocument=2000000; using(var reader=XmlReader.Create(file,settings)){ var doc=XDocument.Load(reader); if(doc.Root?.Name!="FateRebind" || (string)doc.Root.Attribute("version")!="1")throw new InvalidDataException("Unsupported rebind settings format"); var next=new Dictionary<string,string>(StringComparer.Ordinal); foreach(var node in doc.Root.Elements("Binding")){ var key=(string)node.Attribute("key"); var path=(string)node.Attribute("path"); if(string.IsNullOrEmpty(key)||key.Length>600||path==null||path.Length>512||next.Count>=4096||next.ContainsKey(key))throw new InvalidDataException("Invalid rebind settings entry"); next[key]=path;} values.Clear();foreach(var pair in next)values[pair.Key]=pair.Value;}} 
        /// <summary>
        /// Entries are written sorted by key for stable output, first to a .tmp file that then
        /// replaces the target, keeping the previous file as .bak, or is simply moved into place on
        /// a first save.
        /// </summary>
        public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));var doc=new XElement("FateRebind",new XAttribute("version","1"),values.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new XElement("Binding",new XAttribute("key",p.Key),new XAttribute("path",p.Value))));var tmp=file+".tmp";new XDocument(doc).Save(tmp);if(File.Exists(file))File.Replace(tmp,file,file+".bak");else File.Move(tmp,file);} 
    }
    public static class BindingIdentity {
        /// <summary>
        /// For example ("game", "Move", "0") becomes "game|Move|0".
        /// </summary>
        public static string Key(string provider,string action,string binding){return provider+"|"+action+"|"+binding;}
        /// <summary>
        /// Returns false only when both owners are "game", both maps are non-empty, neither is
        /// "Persistent", and the maps differ; for example game/Menu against game/Gameplay does not
        /// overlap.
        /// </summary>
        public static bool Overlaps(string ownerA,string mapA,string ownerB,string mapB){return ownerA!="game"||ownerB!="game"||mapA==mapB||mapA=="Persistent"||mapB=="Persistent"||string.IsNullOrEmpty(mapA)||string.IsNullOrEmpty(mapB);}
        /// <summary>
        /// Null or empty paths never match anything, including each other; otherwise comparison
        /// ignores case.
        /// </summary>
        public static bool SameControl(string a,string b){return !string.IsNullOrEmpty(a)&&!string.IsNullOrEmpty(b)&&string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Yields the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        public static string StableToken(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
    }
}
