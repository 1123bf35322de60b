/*
 * The persisted list of shared folders: one ShareEntry per folder, saved as JSON under the data
 * folder after every change. All access goes through one lock, and readers get copies of the list.
 */
namespace ValtaLio.Sharing;

/// <summary>공유 폴더 목록 — 바뀔 때마다 파일로 남긴다.</summary>
public sealed class ShareList(string path)
{
    private readonly Lock _gate = new();
    private readonly List<ShareEntry> _items = JsonFile.Load<List<ShareEntry>>(path) ?? [];

    public List<ShareEntry> All() { lock (_gate) return _items.ToList(); }

    public ShareEntry? Get(string id) { lock (_gate) return _items.FirstOrDefault(e => e.Id == id); }

    public void Add(ShareEntry entry)
    {
        lock (_gate) { _items.Add(entry); JsonFile.Save(path, _items); }
    }

    /// <summary>없는 id 면 null 을 돌려주고 아무것도 쓰지 않는다.</summary>
    public ShareEntry? Remove(string id)
    {
        lock (_gate)
        {
            var entry = _items.FirstOrDefault(e => e.Id == id);
            if (entry is null) return null;
            _items.Remove(entry);
            JsonFile.Save(path, _items);
            return entry;
        }
    }

    /// <summary>항목 하나를 고친 뒤 저장한다. 없는 id 면 null.</summary>
    public ShareEntry? Update(string id, Action<ShareEntry> change)
    {
        lock (_gate)
        {
            var entry = _items.FirstOrDefault(e => e.Id == id);
            if (entry is null) return null;
            change(entry);
            JsonFile.Save(path, _items);
            return entry;
        }
    }
}
