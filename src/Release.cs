// The signed release list (manifest.json), filled by JavaScriptSerializer: the field names are the JSON keys.
class Release { public int schema; public string version; public Entry[] files; }
// One file of the release: path is '/'-separated and relative to the game folder.
class Entry { public string path; public long size; public string sha256; }
