/*
 * Checks the rules Store.Read holds a ledger to by writing JSON into a fresh calls.json and
 * reading it back. Broken input must throw, while category lists are repaired instead of refused.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace OfficeCallDesk.Tests {
	/// <summary>The rules Store.Read holds a ledger or a backup to.</summary>
	public class StoreTests {
		/// <summary>
		/// The file is written with a UTF-8 byte order mark, so the valid case also shows that
		/// reading accepts one.
		/// </summary>
		static Database Read(string json) {
			string path = Path.Combine(Directory.CreateDirectory(Ui.NewFolder()).FullName, "calls.json");
			File.WriteAllText(path, json, new UTF8Encoding(true));
			return Store.Read(path);
		}

		/// <summary>
		/// Each case breaks one rule: a repeated Id, a blank Id, a blank memo, an unknown status,
		/// month 13 in Due, and no Calls list at all.
		/// </summary>
		[Theory]
		[InlineData("{\"Schema\":1,\"Calls\":[{\"Id\":\"a\",\"Memo\":\"m\",\"Status\":\"미처리\"},{\"Id\":\"a\",\"Memo\":\"m\",\"Status\":\"미처리\"}]}")]
		[InlineData("{\"Schema\":1,\"Calls\":[{\"Id\":\" \",\"Memo\":\"m\",\"Status\":\"미처리\"}]}")]
		[InlineData("{\"Schema\":1,\"Calls\":[{\"Id\":\"a\",\"Memo\":\" \",\"Status\":\"미처리\"}]}")]
		[InlineData("{\"Schema\":1,\"Calls\":[{\"Id\":\"a\",\"Memo\":\"m\",\"Status\":\"보류\"}]}")]
		[InlineData("{\"Schema\":1,\"Calls\":[{\"Id\":\"a\",\"Memo\":\"m\",\"Status\":\"미처리\",\"Due\":\"2027-13-01\"}]}")]
		[InlineData("{\"Schema\":1}")]
		public void ABrokenLedgerIsRefused(string json) { Assert.Throws<InvalidDataException>(() => Read(json)); }

		[Fact]
		public void CategoriesAreNormalizedSoThatEveryCallsCategoryIsListed() {
			// Names are trimmed, blanks dropped and case-insensitive duplicates removed, keeping
			// the first; "기타" leads, an unlisted call category is appended, and the absent draft
			// gets "기타".
			var d = Read("{\"Schema\":1,\"Categories\":[\" PC 보급 \",\"pc 보급\",\"\"],\"Calls\":[{\"Id\":\"a\",\"Memo\":\"m\",\"Status\":\"완료\",\"Category\":\"PC 보급\"},{\"Id\":\"b\",\"Memo\":\"m\",\"Status\":\"처리 중\",\"Category\":\"새 분류\"}]}");
			Assert.Equal(new[] { "기타", "PC 보급", "새 분류" }, d.Categories);
			Assert.Equal(("PC 보급", "기타"), (d.Calls[0].Category, d.Draft.Category));
		}
	}
}
