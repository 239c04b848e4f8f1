/*
 * Hosts a lens-data grid plus text-file save and open dialogs. The constructor docks the grid and
 * tracks cell editing. SetUC builds the 11-column header, item and unit rows on its first call,
 * then sizes the grid to two rows plus the surface count from the owning MainWindow's TextBox1.
 */
namespace Illumination
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// レンズデータ表（MainWindow）と計算結果表（Window1）の dataGridView1
	/// </summary>
	public class UserControl1 : UserControl
	{
		/// <summary>
		/// Must be set before SetUC runs, since SetUC reads UC.TextBox1.
		/// </summary>
		public MainWindow UC;
		/// <summary>
		/// True from CellBeginEdit until CellEndEdit.
		/// </summary>
		public bool BEdit;
		public DataGridView dataGridView1 = new DataGridView();
		public SaveFileDialog saveFileDialog1 = new SaveFileDialog();
		public OpenFileDialog openFileDialog1 = new OpenFileDialog();

		// 列見出し・項目名（0行目）・単位（1行目）
		private static readonly string[] Heads = { "面", "aR", "Dr", "Ox", "Oy", "M", "P", "P2", "N1", "N2", "N3" };
		private static readonly string[] Items = { "項目", "曲率", "面間隔", "オフセットX", "オフセットY", "面の種類", "スキャン角X", "スキャン角Y", "屈折率1", "屈折率2", "屈折率3" };
		private static readonly string[] Units = { "単位", "1/mm", "mm", "mm", "mm", "1-9", "mm/rad", "mm/rad", "-", "-", "-" };

		public UserControl1()
		{
			Size = new System.Drawing.Size(900, 250);
			dataGridView1.Dock = DockStyle.Fill;
			// Keeps the row count at exactly two plus the number of surfaces.
			dataGridView1.AllowUserToAddRows = false;
			// 空にしたセルも IN_FM が比べる "" にする
			dataGridView1.DefaultCellStyle.DataSourceNullValue = "";
			dataGridView1.CellBeginEdit += (s, e) => BEdit = true;
			dataGridView1.CellEndEdit += (s, e) => BEdit = false;
			Controls.Add(dataGridView1);

			saveFileDialog1.Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
			openFileDialog1.Filter = saveFileDialog1.Filter;
		}

		// レンズデータ表の準備: 11列、項目・単位の2行とLens面数(TextBox1)の行
		public void SetUC()
		{
			// Only the first call builds these rows; later calls just resize the grid.
			if (dataGridView1.ColumnCount == 0)
			{
				dataGridView1.ColumnCount = 11;
				dataGridView1.RowCount = 2;
				for (int c = 0; c < 11; c++)
				{
					dataGridView1.Columns[c].HeaderText = Heads[c];
					dataGridView1.Rows[0].Cells[c].Value = Items[c];
					dataGridView1.Rows[1].Cells[c].Value = Units[c];
				}
			}

			int numb;
			// TextBox1 が空や数でない時は行数をそのままにする
			if (int.TryParse(UC.TextBox1.Text, out numb))
			{
				// For example, "3" gives 5 rows, with surfaces numbered 0, 1 and 2 in column 0.
				dataGridView1.RowCount = 2 + numb;
				for (int i = 0; i < numb; i++)
				{
					// 面番号: 空行にしない（TextFieldParser は空行を読み飛ばす）
					dataGridView1.Rows[2 + i].Cells[0].Value = Convert.ToString(i);
				}
			}
		}
	}
}
