/*
 * Keeps the call records, a draft call and the category list as one JSON file in a chosen
 * directory. The Store constructor loads that file through Read, which checks each record and
 * normalizes categories; Write saves to a temporary file and then swaps it in. Transaction takes a
 * serialized deep copy of Data, runs a change, saves, and puts the copy back if either step
 * throws. CategoryService adds, renames and removes categories through Transaction, so calls and
 * the draft always point at a listed category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OfficeCallDesk {
	[DataContract]
	public class Call {
		/// <summary>
		/// Each new call gets a fresh GUID string; Read rejects a file in which any Id is blank or
		/// repeated.
		/// </summary>
		[DataMember] public string Id = Guid.NewGuid().ToString();
		[DataMember] public DateTime Received = DateTime.Now;
		[DataMember] public bool Callback;
		[DataMember] public string School = "";
		[DataMember] public string Memo = "";
		[DataMember] public string Contact = "", Phone = "";
		[DataMember] public string Category = "기타";
		[DataMember] public string Status = "미처리";
		/// <summary>
		/// Due is kept as text; Read accepts only an empty value or the exact yyyy-MM-dd form.
		/// </summary>
		[DataMember] public string Due = "";
		[DataMember] public string Action = "";
	}

	[DataContract]
	public class Database {
		/// <summary>
		/// Read refuses any file whose Schema is not 1.
		/// </summary>
		[DataMember] public int Schema = 1;
		[DataMember] public bool AlwaysOnTop;
		[DataMember] public int QuickX = -1, QuickY = -1;
		[DataMember] public List<Call> Calls = new List<Call>();
		/// <summary>
		/// The draft is renamed and recategorized along with Calls, but Read does not validate it;
		/// Read only replaces it when it is null.
		/// </summary>
		[DataMember] public Call Draft = new Call();
		/// <summary>
		/// Each Database gets its own copy of Defaults, so editing the list never changes the
		/// shared array.
		/// </summary>
		[DataMember] public List<string> Categories = CategoryService.Defaults.ToList();
	}
	internal static class CategoryService {
		public static readonly string[] Defaults = { "기타", "PC현황관리", "PC 보급", "SW 보급", "유지관리", "원클릭", "불용 PC 재구성" };
		/// <summary>
		/// Trims names, drops blank ones and removes case-insensitive duplicates, keeping the first
		/// spelling. It then puts the fallback category at the front if it is missing. Each call's
		/// category is then set to the list's spelling, or added to the list if it is unknown, so
		/// an "abc" call matches a listed "ABC".
		/// </summary>
		public static void Normalize(Database d) {
			if (d.Categories == null) d.Categories = Defaults.ToList();
			d.Categories = d.Categories.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if (!d.Categories.Contains("기타")) d.Categories.Insert(0, "기타");
			foreach (Call c in d.Calls.Concat(new[] { d.Draft })) {
				if (string.IsNullOrWhiteSpace(c.Category)) c.Category = "기타";
				string found = d.Categories.FirstOrDefault(x => string.Equals(x, c.Category, StringComparison.OrdinalIgnoreCase));
				if (found == null) d.Categories.Add(c.Category); else c.Category = found;
			}
		}
		public static void Change(Store store, string oldName, string newName) {
			newName = (newName ?? "").Trim();
			// The length check runs on the trimmed text, so a name made only of spaces fails.
			if (newName.Length == 0 || newName.Length > 40) throw new InvalidOperationException("카테고리는 1~40자로 입력해 주세요.");
			if (oldName == "기타") throw new InvalidOperationException("기타는 변경할 수 없습니다.");
			// The duplicate test ignores case but skips oldName itself, so a case-only rename such
			// as "abc" to "ABC" is allowed.
			if (store.Data.Categories.Any(x => string.Equals(x, newName, StringComparison.OrdinalIgnoreCase) && x != oldName)) throw new InvalidOperationException("이미 있는 카테고리입니다.");
			// A null oldName means "add"; any other value must already be in the list.
			if (oldName != null && !store.Data.Categories.Contains(oldName)) throw new InvalidOperationException("카테고리를 선택해 주세요.");
			// All checks run before Transaction, so rejected input never changes Data or the file.
			store.Transaction(() => {
				if (oldName == null) store.Data.Categories.Add(newName);
				else {
					int i = store.Data.Categories.IndexOf(oldName);
					store.Data.Categories[i] = newName;
					// This matches names exactly and case-sensitively, which works because
					// Normalize already set every call to the listed spelling.
					foreach (Call c in store.Data.Calls.Concat(new[] { store.Data.Draft })) if (c.Category == oldName) c.Category = newName;
				}
			});
		}
		public static void Remove(Store store, string name) {
			// The fallback category cannot be removed, and calls that used the removed name move
			// to it.
			if (name == "기타" || !store.Data.Categories.Contains(name)) throw new InvalidOperationException("삭제할 카테고리를 선택해 주세요. 기타는 유지됩니다.");
			store.Transaction(() => {
				store.Data.Categories.Remove(name);
				foreach (Call c in store.Data.Calls.Concat(new[] { store.Data.Draft })) if (c.Category == name) c.Category = "기타";
			});
		}
	}

	public class Store {
		public readonly string DirectoryPath;
		public Database Data;
		public string PathName => Path.Combine(DirectoryPath, "calls.json");

		public Store(string directory) {
			DirectoryPath = directory;
			Directory.CreateDirectory(directory);
			// With no file present, a new Database is used, and nothing is written until the first
			// Save.
			Data = File.Exists(PathName) ? Read(PathName) : new Database();
		}

		public static Database Read(string path) {
			Database d;
			using (FileStream s = File.OpenRead(path)) {
				// Skips a UTF-8 byte order mark; if the first three bytes are anything else, the
				// stream rewinds to the start.
				if (s.ReadByte() != 0xEF || s.ReadByte() != 0xBB || s.ReadByte() != 0xBF) s.Position = 0;
				d = (Database)new DataContractJsonSerializer(typeof(Database)).ReadObject(s);
			}
			if (d == null || d.Schema != 1 || d.Calls == null || d.Calls.Count > 100000) throw new InvalidDataException("지원하지 않는 백업 형식입니다.");
			var ids = new HashSet<string>();
			foreach (Call c in d.Calls) {
				// Fails the whole load at the first call that is null, has a blank or repeated Id
				// or a blank Memo, or has a status outside the three accepted strings.
				if (c == null || string.IsNullOrWhiteSpace(c.Id) || !ids.Add(c.Id) || string.IsNullOrWhiteSpace(c.Memo) || !new[] { "미처리", "처리 중", "완료" }.Contains(c.Status)) throw new InvalidDataException("문의 기록 형식에 오류가 있습니다.");
				if (!string.IsNullOrEmpty(c.Due) && !DateTime.TryParseExact(c.Due, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _)) throw new InvalidDataException("회신 예정일 형식에 오류가 있습니다.");
			}
			if (d.Draft == null) d.Draft = new Call();
			CategoryService.Normalize(d);
			return d;
		}

		public static void Write(string path, Database data) {
			// Writes and flushes to disk in a .tmp file first. File.Replace then swaps it in and
			// keeps the old file as .bak; on the first save there is no old file, so the temp file
			// is simply moved.
			string tmp = path + ".tmp";
			using (FileStream s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
				new DataContractJsonSerializer(typeof(Database)).WriteObject(s, data);
				s.Flush(true);
			}
			if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
			else File.Move(tmp, path);
		}

		public void Save() { Write(PathName, Data); }
		/// <summary>
		/// The JSON round trip gives a separate copy of the whole object graph. After a failure,
		/// Data is a new object, so callers must read store.Data again instead of keeping old
		/// references.
		/// </summary>
		public void Transaction(Action mutation) {
			Database snapshot;
			using (MemoryStream m = new MemoryStream()) {
				var ser = new DataContractJsonSerializer(typeof(Database));
				ser.WriteObject(m, Data);
				m.Position = 0;
				snapshot = (Database)ser.ReadObject(m);
			}
			try { mutation(); Save(); } catch { Data = snapshot; throw; }
		}
	}
}
