/*
 * Traces a grid of rays from points on a ring-shaped source through a chain of optical surfaces,
 * then counts where each ray ends up and at what angle in square histograms. Button1_Click reads
 * the form (IN_FM) and builds the table of start directions once (IN_RAY). It then steps the start
 * point over NH heights and NS angles around a circle, calling out2_1 at each step. out2_1 runs
 * CAL_RAY for every wavelength and stored direction and adds the result to IXY, IUV and IUV_P.
 * CAL_RAY picks one of nine CAL_RAY_n routines per surface; each reads ray state at index i from
 * the shared arrays and writes index i+1. SetDataGrid shows the totals in a new Window1, and the
 * two menu handlers save and reload the inputs as tab-separated text.
 */
namespace Illumination
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using Microsoft.VisualBasic.FileIO;
	using System.IO;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		/// <summary>
		/// Refractive index per wavelength (rows 1..NWL) and per surface column. Row 0 is a working
		/// copy that out2_1 refills for the current wavelength; only row 0 is read by the Snell
		/// steps in CAL_RAY_1 and CAL_RAY_4.
		/// </summary>
		private double[,] N;
		/// <summary>
		/// Per-surface value used as curvature: the sphere routines use 1/aR as the radius, and 0
		/// selects a flat surface at D[i]. CAL_RAY_3 and CAL_RAY_8 derive their own shape constants
		/// from it.
		/// </summary>
		private double[] aR;
		/// <summary>
		/// Absolute z position of each surface's vertex. It is rebuilt for every height step as a
		/// running sum of Dr, so every surface moves with the source height.
		/// </summary>
		private double[] D;
		private double[] Dr;
		/// <summary>
		/// Ray state per surface: X, Y, Z hold the hit point and U, V hold the slope angles. Index
		/// 0 is the start, and each CAL_RAY_n writes index i+1 from index i, so the final state of
		/// a trace is at index NUMB-1.
		/// </summary>
		private double[] X;
		private double[] U;
		private double[] Y;
		private double[] V;
		private double[] Z;
		/// <summary>
		/// Lateral centre offsets of each surface. CAL_RAY_5, CAL_RAY_7 and CAL_RAY_9 overwrite
		/// entries while tracing; only CAL_RAY_7 puts the old values back.
		/// </summary>
		private double[] Ox;
		private double[] Oy;
		/// <summary>
		/// Source centre; only index 0 is read. Button1_Click reallocates it on every run, so it is
		/// zero and the source ring is centred on the axis.
		/// </summary>
		private double[] X0;
		private double[] Y0;
		private int NUMB;
		private int NWL;
		/// <summary>
		/// Histograms of size (Nixy+1)×(Nixy+1). IXY counts hit positions, IUV counts exit angles,
		/// and IUV_P counts exit angles only for rays that land in cell (VPx, VPy).
		/// </summary>
		private double[,] IXY;
		private double[,] IUV;
		private double[,] IUV_P;
		/// <summary>
		/// Surface type code that selects CAL_RAY_n. P and P2 carry the extra parameter for that
		/// type: pitch for types 5 and 7, aperture radius for 6, second ring radius for 8, and tilt
		/// angles for 9.
		/// </summary>
		private int[] M;
		private double[] P;
		private double[] P2;
		/// <summary>
		/// DX is the bin width for position and DR the bin width for angle, both in the histograms
		/// above.
		/// </summary>
		private double DX;
		private double DR;
		private int Nixy;
		/// <summary>
		/// Pass flag for the current ray. CAL_RAY sets it to 1, and an aperture or an out-of-range
		/// bin clears it to 0; only rays still at 1 are added to the histograms.
		/// </summary>
		private int SSf;
		private int Ns;
		private int Nh;
		private int RNs;
		private int RNh;
		private double R0;
		private double H;
		/// <summary>
		/// Start and end of the polar angle, in radians, that IN_RAY sweeps in RNh steps.
		/// </summary>
		private double fai1;
		private double fai2;
		/// <summary>
		/// Number of directions stored in RU0/RV0 by IN_RAY; out2_1 loops k = 1..NJr over them.
		/// </summary>
		private int NJr;
		/// <summary>
		/// TRN is the weight of all traced rays, TTN the weight that landed in IXY, and RTN their
		/// ratio.
		/// </summary>
		private double TRN;
		private double TTN;
		private double RTN;
		private int VPx;
		private int VPy;
		/// <summary>
		/// Coefficients of the quadratic in z that each routine solves to find where the ray meets
		/// a surface. They are scratch values shared by all CAL_RAY_n routines.
		/// </summary>
		private double A;
		private double B;
		private double C;
		private double tanU0;
		private double tanV0;
		/// <summary>
		/// Lateral position, relative to the surface centre, where the ray's line crosses z = 0.
		/// This is the constant term of the line x(z) = XB − tanU0·z used in the surface equations.
		/// </summary>
		private double XB;
		private double YB;
		/// <summary>
		/// Angle between the ray and the surface normal before (Sta0) and after (Sta1) the surface.
		/// </summary>
		private double Sta0;
		private double Sta1;
		/// <summary>
		/// Unit surface normal at the hit point. The sign convention comes from each routine's
		/// shape.
		/// </summary>
		private double Hx;
		private double Hy;
		private double Hz;
		private double L0x;
		private double L0y;
		private double L0z;
		private double At;
		private double Bt;
		private double Ct;
		/// <summary>
		/// Kh and DH build the direction in which L0 is rotated. ADH is the length of DH, used to
		/// normalise it.
		/// </summary>
		private double Kh;
		private double DHx;
		private double DHy;
		private double DHz;
		private double ADH;
		/// <summary>
		/// Outgoing unit direction. Each routine converts it back to U, V with −atan(L1x/L1z).
		/// </summary>
		private double L1x;
		private double L1y;
		private double L1z;
		private double sinS0;
		private double sinS1;
		private double cosS0;
		private double cosS1;
		/// <summary>
		/// Table of start angles filled by IN_RAY. Entries 1..NJr are used and index 0 stays
		/// unused.
		/// </summary>
		private double[] RU0;
		private double[] RV0;
		
		/// <summary>
		/// Passes this window to myControl before calling SetUC, so the control can reach the
		/// window from then on.
		/// </summary>
		public MainWindow()
		{
			this.InitializeComponent();

			// コンポーネント初期化の後に追加されます。

			myControl.UC = this;
			myControl.SetUC();
		}
		
		/// <summary>
		/// Runs the whole simulation. IN_FM must come before IN_RAY and before the array
		/// allocations, because both use NUMB, NWL and the angle ranges that IN_FM sets.
		/// </summary>
		private void Button1_Click(object sender, RoutedEventArgs e)
		{
			//******************** Innitialize ***************************************
			//レンズデータ全域変数*************
			//アーク光源面数: NUMB
			//波長数: NWL
			//光線円周方向分割数: RNs
			//光線半径方向分割数: RNh
			//出力円周方向分割数: Ns
			//出力半径方向分割数: Nh
			//光線開始円周角: fai1
			//光線終了円周角: fai2
			//アーク半径: R0
			//アーク高さ: H
			//中間面間隔: Dr[i]
			//中間面口径半径: aR[i]
			//オフセット量X: Ox[i]
			//オフセット量Y: Oy[i]
			//レンズ面Z[i] i=1,,NUMB
			//レンズ面位置D[i] i=1,,NUMB
			//x方向格子刻み: DX
			//半径方向格子刻み: DR
			//X方向格子本数: Nixy
			//照度分布: IXY[i,j],IUV[i,j],IUV_P[i,j]

			// 評価点位置//////////////////////////
			// VPx:X方向
			// VPy:Y方向
			// ///////////////////////////////////
			//光線通過回数: NJr[i]
			//トータル光線数: TRN
			//透過光線数: TTN
			//透過位置: X[], Y[], Z[]
			//屈折角度: U[i], V[i]
			//レイトレの符号判定: SSf
			//屈折率: N(i,j)
			//波面の種類: M[i]
			//スキャン半角: P[i], P2[i]
			//評価点原点位置: Ox[i], Oy[i]



			Nixy = 40;
			// 40 gives a 41×41 grid, and the bin formulas in out2_1 place zero at index Nixy/2 =
			// 20.
			IXY = new double[Nixy+1, Nixy+1];
			IUV = new double[Nixy+1, Nixy+1];
			IUV_P = new double[Nixy+1, Nixy+1];

			myControl.SetUC();

			// Stops before any grid value is read while a cell is still being edited.
			if(myControl.BEdit)
			{
				System.Windows.MessageBox.Show("dataGridView1が編集中です！！");
				return;
			}

			
			IN_FM();
			

			IN_RAY();

			int k,i,j;

			TRN = 0;

			// These arrays are reallocated on every click, so X0[0] and Y0[0] start at zero and
			// Z[0] is set to 0 in out2_1.
			D = new double[NUMB + 1];

			X = new double[NUMB + 1];
			Y = new double[NUMB + 1];
			Z = new double[NUMB + 1];
			X0 = new double[NUMB + 1];
			Y0 = new double[NUMB + 1];

			//照度初期化
			for (i = 0; i <= Nixy; i++)
			{
				for (j = 0; j <= Nixy; j++)
				{
					IXY[i, j] = 0;
					IUV[i, j] = 0;
					IUV_P[i, j] = 0;
				}
			}

			// Moves the source through the arc height. For example, Dr[0]=10, H=2 and Nh=4 give
			// D[0] = 9, 9.5, 10 and 10.5; the top edge 11 is never reached.
			for (k = 0; k < Nh; k++)
			{
				//レンズ位置データを修正（初段以降の面間隔で補正）
				D[0] = Dr[0] - H / 2 + H * k / Nh;

				// Builds absolute positions from the spacings: if D[0]=9 and Dr[1]=5, then
				// D[1]=14.
				for (i = 1; i <= NUMB; i++)
				{
					D[i] = Dr[i] + D[i - 1];
				}

				//フィールド位置決定 = X[0], Y[0]
				for (j = 0; j < Ns; j++)
				{
					// 入射光線開始位置
					X[0] = X0[0] + R0 * Math.Cos(2 * System.Math.PI*j / Ns);
					// Ns points spaced evenly around a circle of radius R0. Ns=4 gives angles 0,
					// π/2, π and 3π/2.
					Y[0] = Y0[0] + R0 * Math.Sin(2 * System.Math.PI*j / Ns);

					// Traces every stored direction from this start point, for all wavelengths.
					out2_1();
				}
			}//Nh 評価面高さ方向分割数

			//透過・反射光線数算出
			TTN = 0;
			// TTN counts only rays that were binned, because rays outside the grid or blocked by
			// an aperture never reach IXY.
			for (i = 0; i <= Nixy; i++)
			{
				for (j = 0; j <= Nixy; j++)
				{
					TTN += IXY[i, j];
				}
			}
			// For example, 800 binned out of 1000 traced gives 0.8. If nothing was traced, TRN is
			// 0 and the double division gives NaN.
			RTN = TTN / TRN; //透過光線比

			SetDataGrid();
		}

		/// <summary>
		/// Fills a grid in a new Window1. Rows 0–3 hold the totals and the three histograms start
		/// at rows 6, 6+(Nixy+3) and 6+2(Nixy+3). With Nixy=40 these are rows 6, 49 and 92, inside
		/// the 134 rows allocated. Grid row i holds x bin i and column j holds y bin j.
		/// </summary>
		private void SetDataGrid() //Form2.vb の素子
		{
			Window1 locWin = new Window1();

			locWin.myControl2.dataGridView1.ColumnCount = Nixy+2;
			locWin.myControl2.dataGridView1.RowCount = 3*(Nixy+3)+5;

			locWin.myControl2.dataGridView1.Rows[0].Cells[0].Value = "領域分割数"; //dataGridView に文字表示
			locWin.myControl2.dataGridView1.Rows[0].Cells[1].Value = Convert.ToString(Nixy);
			locWin.myControl2.dataGridView1.Rows[1].Cells[0].Value = "トータル光線数";
			locWin.myControl2.dataGridView1.Rows[1].Cells[1].Value = Convert.ToString(TRN);
			locWin.myControl2.dataGridView1.Rows[2].Cells[0].Value = "透過光線数";
			locWin.myControl2.dataGridView1.Rows[2].Cells[1].Value = Convert.ToString(TTN);
			locWin.myControl2.dataGridView1.Rows[3].Cells[0].Value = "透過光線比";
			locWin.myControl2.dataGridView1.Rows[3].Cells[1].Value = Convert.ToString(RTN);
			locWin.myControl2.dataGridView1.Rows[5].Cells[0].Value = "照度分布";
			locWin.myControl2.dataGridView1.Rows[5 + Nixy+3].Cells[0].Value = "平均角度分布";
			locWin.myControl2.dataGridView1.Rows[5 + (Nixy+3) * 2].Cells[0].Value = "評価点角度";
			for (int i = 0; i <= Nixy; i++)
			{
				for (int j = 0; j <= Nixy; j++)
				{
					locWin.myControl2.dataGridView1.Rows[6 + i].Cells[j].Value = Convert.ToString(IXY[i, j]);
					locWin.myControl2.dataGridView1.Rows[6 + i + Nixy+3].Cells[j].Value = Convert.ToString(IUV[i, j]);
					locWin.myControl2.dataGridView1.Rows[6 + i + (Nixy+3) * 2].Cells[j].Value = Convert.ToString(IUV_P[i, j]);
				}
			}

			locWin.Show();
		}


		/// <summary>
		/// Copies the text boxes into the scalar fields. It then reads surface rows 0..NUMB−1 from
		/// grid rows 2..NUMB+1. Convert throws FormatException on text that is not a number.
		/// </summary>
		private void IN_FM()
		{
			//レンズデータをTextBoxから全域変数へ転送
			//レンズ面数
			NUMB = Convert.ToInt32(TextBox1.Text);
			//波長数
			NWL = Convert.ToInt32(TextBox2.Text);
			//光線円周方向分割数:RNs
			RNs = Convert.ToInt32(TextBox3.Text);
			//光線半径方向分割数:RNh
			RNh = Convert.ToInt32(TextBox4.Text);
			//出力円周方向分割数:Ns
			Ns = Convert.ToInt32(TextBox5.Text);
			//出力半径方向分割数:Nh
			Nh = Convert.ToInt32(TextBox6.Text);
			//光線開始円周角:fai1
			fai1 = Convert.ToDouble(TextBox7.Text);
			//光線終了円周角:fai2
			fai2 = Convert.ToDouble(TextBox8.Text);
			//アーク半径:R0
			R0 = Convert.ToDouble(TextBox9.Text);
			//アーク高さ:H
			H = Convert.ToDouble(TextBox10.Text);
			//照度位置刻み:DX
			DX = Convert.ToDouble(TextBox11.Text);
			//照度角度刻み:DR
			DR = Convert.ToDouble(TextBox12.Text);

			// 評価点位置:VPx
			VPx = Convert.ToInt32(TextBox13.Text);
			// 評価点位置:VPy
			VPy = Convert.ToInt32(TextBox14.Text);

			//レンズ面データ読み込み**************
			//　中間面口径半径: aR[i]
			//　中間面間隔: Dr[i]
			//　オフセット量X: Ox[i]
			//　オフセット量Y: Oy[i]
			//　屈折率: N(i,j)
			//　波面の種類: M[i]
			//　スキャン角X: P[i]
			//　スキャン角Y: P2[i]

			aR = new double[NUMB + 1];
			// Arrays are sized NUMB+1, but the loop below fills only indexes 0..NUMB−1; index NUMB
			// stays 0.
			Dr = new double[NUMB + 1];
			Ox = new double[NUMB + 1];
			Oy = new double[NUMB + 1];
			M = new int[NUMB + 1];
			P = new double[NUMB + 1];
			P2 = new double[NUMB + 1];
			// Rows 1..NWL receive wavelengths, and row 0 is left for out2_1's working copy.
			N = new double[NWL + 1, NUMB + 1];

			for(int i = 0; i < NUMB; i++)
			{
				aR[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[1].Value);
				Dr[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[2].Value);
				Ox[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[3].Value);
				Oy[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[4].Value);
				M[i] = Convert.ToInt32(myControl.dataGridView1.Rows[2 + i].Cells[5].Value);
				
				// A cell holding an empty string leaves the scan value at 0.
				if((string)myControl.dataGridView1.Rows[2 + i].Cells[6].Value != "")
				{
					P[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[6].Value);
				}
				if((string)myControl.dataGridView1.Rows[2 + i].Cells[7].Value != "")
				{
					P2[i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[7].Value);
				}
				for(int j = 1; j <= NWL; j++)
				{
					// Wavelength j is read from column 7+j, so the first index is in column 8.
					N[j, i] = Convert.ToDouble(myControl.dataGridView1.Rows[2 + i].Cells[7 + j].Value);
				}
			}

		}

		

		private void ComboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (myControl != null)
			{
			}

		}

		/// <summary>
		/// Saves the form and grid as text. StreamWriter(path) replaces any existing file, and the
		/// using block closes it even if Out_Text throws.
		/// </summary>
		private void MenuItem2_Click(object sender, RoutedEventArgs e)
		{
			if (myControl.BEdit)
			{
				System.Windows.MessageBox.Show("dataGridView1が編集中です！！");
				return;
			}

			if (myControl.saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				//テキストファイルに書き込みする準備
				using (StreamWriter writer = new StreamWriter(myControl.saveFileDialog1.FileName))//using文を使用し、開放を簡略化(=自動で閉じてくれる)
				{
					writer.Write(Out_Text());
				}
			}

		}

		/// <summary>
		/// Builds the save format that MenuItem3_Click reads back. There are 17 header lines: the
		/// tag, the column titles, 14 parameters with the value in field 2, and a table title.
		/// After them come a column-title line and 2+numb grid rows.
		/// </summary>
		private string Out_Text()
		{
			int l,c;
			// The number of grid rows written follows TextBox1, not NUMB, so the grid must have at
			// least 2+numb rows.
			int numb = Convert.ToInt32(TextBox1.Text);

			string locStr = "Illumination\r\n"; //識別

			locStr += "項目\t記号\t値\t単位\r\n";

			locStr += "Lens面数\tNUMB\t" + TextBox1.Text + "\t整数\r\n"; //"\t":タブ
			locStr += "波長数\tNWL\t" + TextBox2.Text + "\t整数\r\n";
			locStr += "光線円周方向の分割数\tRNs\t" + TextBox3.Text + "\t整数\r\n";
			locStr += "光線半径方向の分割数\tRNh\t" + TextBox4.Text + "\t整数\r\n";
			locStr += "アーク円周方向の分割数\tNs\t" + TextBox5.Text + "\t整数\r\n";
			locStr += "アーク高さ方向の分割数\tNh\t" + TextBox6.Text + "\t整数\r\n";
			locStr += "光線スタート角度\tfai1\t" + TextBox7.Text + "\trad\r\n";
			locStr += "光線終了角度\tfai2\t" + TextBox8.Text + "\trad\r\n";
			locStr += "アーク半径\tR0\t" + TextBox9.Text + "\tmm\r\n";
			locStr += "アーク高さ\tH\t" + TextBox10.Text + "\tmm\r\n";
			locStr += "照度位置刻み\tDX\t" + TextBox11.Text + "\tmm\r\n";
			locStr += "照度角度刻み\tDR\t" + TextBox12.Text + "\trad\r\n";
			locStr += "評価点X\tVPx\t" + TextBox13.Text + "\t整数\r\n";
			locStr += "評価点Y\tVPy\t" + TextBox14.Text + "\t整数\r\n";


			locStr += "光学系基本定数表\r\n"; //dataGridView1の設定値テキスト書き出し
			// Only columns 0–10 are written, so at most three refractive-index columns (8–10) are
			// stored per surface.
			for (c = 0; c <= 10; c++)
			{
				locStr += myControl.dataGridView1.Columns[c].HeaderText + "\t";
			}
			locStr += "\r\n";

			for(l = 0; l < 2 + numb; l++)
			{
				for(c = 0; c <= 10; c++)
				{
					locStr += myControl.dataGridView1.Rows[l].Cells[c].Value + "\t";

				}
				locStr += "\r\n";
			}
			return locStr;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
			WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Loads a file written by Out_Text. It reads the 17 header lines first, checks the tag,
		/// then reads numb+3 more lines and copies the surface rows into the grid.
		/// </summary>
		private void MenuItem3_Click(object sender, RoutedEventArgs e)
		{
			if (myControl.BEdit)
			{
				System.Windows.MessageBox.Show("dataGridView1が編集中です！！");
				return;
			}

			if (myControl.openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Holds up to 6 fields from each of the 17 header lines; the value sits in column
				// 2.
				string[,] dataStrings = new string[17, 6];

				//以下のdataParserにファイル名を渡して仕事をさせるだけで、ファイルは開けたり閉じたりしてくれます。
				using (TextFieldParser dataParser = new TextFieldParser(myControl.openFileDialog1.FileName))
				{
					dataParser.TextFieldType = FieldType.Delimited;
					dataParser.SetDelimiters("\t"); //区切り文字を指定

					for (int l = 0; l < 17; l++)
					{
						string[] row = dataParser.ReadFields(); //1行読み込む

						if (row != null) //0行でない時
						{
							int c = 0;
							foreach (string s in row) //string型の配列を順次読み込む
							{
								dataStrings[l, c] = s;
								// Once c reaches 5, any further fields keep overwriting slot 5
								// instead of running past the array.
								if (c < 5)
								{
									c += 1;
								}
							}
						}
					}

					// Only a first field equal to "Illumination" is accepted; any other file only
					// shows the message.
					if (dataStrings[0, 0] == "Illumination") //内容確認
					{
						// Surface count taken from the NUMB line. It sizes the rest of the read
						// and the grid copy.
						int numb = Convert.ToInt32(dataStrings[2, 2]);

						string[,] dataStrings2 = new string[numb + 4, 12];

						for (int l = 0; l < numb + 3; l++)
						{
							// ReadFields returns null at end of file: the rows left stay empty.
							string[] row = dataParser.ReadFields(); //1行読み込む
							if (row == null) //ファイル末尾
							{
								break;
							}
							int c = 0;
							foreach (string s in row) //string型の配列を順次読み込む
							{
								// 行末のタブの後の空欄は列11に入れ、列10を上書きしない
								dataStrings2[l, c] = s;
								if (c < 11)
								{
									c += 1;
								}
							}

							
						}
						TextBox1.Text = dataStrings[2, 2];
						TextBox2.Text = dataStrings[3, 2];
						TextBox3.Text = dataStrings[4, 2];
						TextBox4.Text = dataStrings[5, 2];
						TextBox5.Text = dataStrings[6, 2];
						TextBox6.Text = dataStrings[7, 2];
						TextBox7.Text = dataStrings[8, 2];
						TextBox8.Text = dataStrings[9, 2];
						TextBox9.Text = dataStrings[10, 2];
						TextBox10.Text = dataStrings[11, 2];
						TextBox11.Text = dataStrings[12, 2];
						TextBox12.Text = dataStrings[13, 2];
						TextBox13.Text = dataStrings[14, 2];
						TextBox14.Text = dataStrings[15, 2];
						// Runs after TextBox1 holds the loaded count and before the grid rows are
						// written.
						myControl.SetUC();//rowcount

						for (int l = 0; l < numb; l++)
						{
							for (int c = 0; c < 11; c++)
							{
								// dataStrings2 row l+3 corresponds to grid row 2+l, because row 0
								// is the title line and rows 1–2 are grid rows 0–1.
								myControl.dataGridView1.Rows[2+l].Cells[c].Value = dataStrings2[l + 3, c];
							}
						}
					}
					else
					{ MessageBox.Show("ファイル形式が異なります！！"); }
				}

				
			}

		}

		/// <summary>
		/// Builds the direction table. The polar angle Theta goes from fai1 to fai2 in RNh steps,
		/// giving RNh+1 rings. Each ring gets NN = round(|sin Theta|·RNs) evenly spaced azimuths.
		/// With RNs=8, Theta=π/6 gives 4 rays and Theta=0 gives none.
		/// </summary>
		private void IN_RAY()
		{
			int n;

			// ***************光線屈折角度入力サブルーチン**********************
			// 屈折角度: U[0], V[0]
			U = new double[NUMB + 1];
			V = new double[NUMB + 1];

			//透過光線数の算定
			n = 0;
			// First pass only counts rays, so the table below can be sized before any angle is
			// stored.
			for (int i = 0; i <= RNh; i++)
			{
				double Theta = fai1 + (fai2 - fai1) * i / RNh;
				int NN = (int)(Math.Floor(Math.Abs(Math.Sin(Theta) * RNs) + 0.5));

				for (int j = 0; j < NN; j++)
				{
					n++;
				}
			}

			//光線出力配列指定書
			// The first pass only counts rays, so these arrays fit exactly. Index 0 is unused,
			// because storing starts at n = 1.
			RU0 = new double[n + 2];
			RV0 = new double[n + 2];

			//アーク座標計算と光線出力
			n = 0;
			for (int i = 0; i <= RNh; i++)
			{
				double Theta = fai1 + (fai2 - fai1) * i / RNh;
				// R is the z component of the unit direction (sinθcosφ, sinθsinφ, cosθ). Its sign
				// tells whether the ray points forward or backward.
				double R = Math.Cos(Theta);
				int NN = (int)(Math.Floor(Math.Abs(Math.Sin(Theta) * RNs) + 0.5));

				for (int j = 0; j < NN; j++)
				{
					double Phi = 2 * System.Math.PI*j / NN;
					double LX = Math.Sin(Theta)*Math.Cos(Phi);
					double LY = Math.Sin(Theta)*Math.Sin(Phi);

					// For forward rays, U and V are the projected angles atan(x/z) and atan(y/z).
					// For backward rays, π is added or subtracted to give the full angle. Example:
					// Theta=2π/3 and Phi=0 give LX≈0.866 and R=−0.5, so U = π + atan(−1.732) =
					// 2π/3.
					if (R > 0)
					{
						U[0] = Math.Atan(LX / R);
						V[0] = Math.Atan(LY / R);
					}
					else
					{
						if (LX > 0)
						{
							U[0] = System.Math.PI + Math.Atan(LX / R);
						}
						else
						{ U[0] = -System.Math.PI + Math.Atan(LX / R); }

						if (LY > 0)
						{
							V[0] = System.Math.PI + Math.Atan(LY / R);
						}
						else
						{
							V[0] = -System.Math.PI + Math.Atan(LY / R);
						}
					}

					n += 1;
					// Past 10000 rays, every later ray overwrites slot 10000, and NJr ends at
					// 10000.
					if (n > 10000)
					{
						n = 10000;
					}
					RU0[n] = U[0];
					RV0[n] = V[0];
				}
			}
			NJr = n;
		}
		/// <summary>
		/// For each wavelength, copies that index row into N row 0 and traces all NJr directions
		/// from the current start point. Each result is binned with weight d. It relies on
		/// Button1_Click having set X[0], Y[0] and D first.
		/// </summary>
		private void out2_1()
		{
			int n;

			double newU0, newV0;
			double a, b;
			double d;

			//光線出力配列指定書
			Z[0] = 0;

			for (int i = 1; i <= NWL; i++) //NWL 波長数
			{
				n = 0;

				for (int j = 0; j <= NUMB; j++)
				{
					// The CAL_RAY_n routines read only row 0, so this copy selects the wavelength
					// for the whole trace.
					N[0, j] = N[i, j];
				}

				for (int k = 1; k <= NJr; k++)//NJr[i] 光線通過回数
				{
					U[0] = RU0[k];
					V[0] = RV0[k];

					// 方向余弦
					a = Math.Tan(U[0]) / Math.Sqrt(1 + Math.Tan(U[0]) * Math.Tan(U[0]) + Math.Tan(V[0]) * Math.Tan(V[0]));
					b = Math.Tan(V[0]) / Math.Sqrt(1 + Math.Tan(U[0]) * Math.Tan(U[0]) + Math.Tan(V[0]) * Math.Tan(V[0]));

					//回折格子の方向規定
					newU0 = X[0] / Math.Sqrt(X[0] * X[0] + Y[0] * Y[0]);
					newV0 = Y[0] / Math.Sqrt(X[0] * X[0] + Y[0] * Y[0]);

					// Weight that each traced ray adds to TRN and to the bins; with 1 the
					// histograms hold plain ray counts.
					d = 1;

					if (d >= 0)
					{
						n += 1;
						// Fills X, Y, U, V up to index NUMB−1, which is the state the binning
						// below reads.
						CAL_RAY();
						//' ***************照度積分サブルーチン**********************

						//照度マップ算定準備

						// 格子点指定

						//透通位置データ指定 追加
						int SX = (int)(Math.Floor(X[NUMB - 1] / DX + Nixy / 2 + 0.5));
						if (SX < 0) { SSf = 0; }
						if (SX > Nixy) { SSf = 0; }
						int SY = (int)(Math.Floor(Y[NUMB - 1] / DX + Nixy / 2 + 0.5));
						if (SY < 0) { SSf = 0; }
						if (SY > Nixy) { SSf = 0; }

						//屈折角のデータ指定
						int SXA = (int)(Math.Floor(U[NUMB - 1] / DR + Nixy / 2 + 0.5));
						if (SXA < 0) { SSf = 0; }
						if (SXA > Nixy) { SSf = 0; }
						int SYA = (int)(Math.Floor(V[NUMB - 1] / DR + Nixy / 2 + 0.5));
						if (SYA < 0) { SSf = 0; }
						if (SYA > Nixy) { SSf = 0; }

						//透過光線だけ計算する
						if (SSf == 1)
						{
							IXY[SX, SY] = IXY[SX, SY] + d;
							IUV[SXA, SYA] = IUV[SXA, SYA] + d;
							// Extra angle histogram restricted to rays landing in the evaluation
							// cell. VPx and VPy are compared with the unrounded bin indexes.
							if(SX == VPx && SY == VPy)
							{
								IUV_P[SXA, SYA] = IUV_P[SXA, SYA] + d;
							}
						}
						// TRN counts blocked and out-of-range rays too, so RTN is the fraction
						// that was binned.
						TRN += d;
					}
				}
			}
		}

		//'レイトレ回りのサブルーチン**************
		private void CAL_RAY()
		{
			int i;

			// Resets the pass flag for each new ray. Surfaces are then processed in order i =
			// 0..NUMB−2, each using type M[i+1]; any unknown code is treated as type 1.
			SSf = 1;

			for (i = 0; i < NUMB-1; i++)
			{

				switch (M[i + 1])
				{
					case 1:
						CAL_RAY_1(i);
						break;
					case 2:
						CAL_RAY_2(i);
						break;
					case 3:
						CAL_RAY_3(i);
						break;
					case 4:
						CAL_RAY_4(i);
						break;
					case 5:
						CAL_RAY_5(i);
						break;
					case 6:
						CAL_RAY_6(i);
						break;
					case 7:
						CAL_RAY_7(i);
						break;
					case 8:
						CAL_RAY_8(i);
						break;
					case 9:
						CAL_RAY_9(i);
						break;
					default:
						CAL_RAY_1(i);
						break;
				}
			}
		}
		
		//' 球面レンズ************* 
		private void CAL_RAY_1(int i)
		{
			// Refraction at a sphere of radius 1/aR. The vertex is at z=D[i] and the centre is at
			// (Ox, Oy, D[i]+1/aR).
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//' ガウス平面上での収束/発散光線の交点計算
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				// This comes from substituting the line into the sphere equation. On axis with D=5
				// and aR=0.1: A=1, B=−30, C=125, roots 5 and 25; the near root 5 is the vertex.
				A = 1 + tanU0 * tanU0 + tanV0 * tanV0;
				B = -2 * (D[i] + 1 / aR[i + 1] + tanU0 * XB + tanV0 * YB);
				C = D[i] * D[i] + 2 * D[i] / aR[i + 1] + XB * XB + YB * YB;

				// Positive aR places the centre beyond the vertex, so the smaller root is the near
				// side; negative aR takes the larger root.
				if (aR[i + 1] > 0) Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
				if (aR[i + 1] < 0) Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);

			}


			// Moves along the line to the found z, keeping the slope convention that positive U
			// decreases x.
			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			//' 法線ベクトルの計算
			Hx = (-X[i + 1] + Ox[i + 1]) * aR[i + 1];
			Hy = (-Y[i + 1] + Oy[i + 1]) * aR[i + 1];
			if (aR[i + 1] == 0) { Hz = 1; }
			else
			{ Hz = (-Z[i + 1] + D[i] + 1 / aR[i + 1]) * aR[i + 1]; }


			//' 入射光線ベクトルの計算**************
			L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			// The unit direction of slope (−tanU0, −tanV0, 1). This matches the sign convention
			// used for X and Y above.
			L0x = -tanU0 * L0z;
			L0y = -tanV0 * L0z;

			// 単位法線ベクトルに対して直交する原点Pをとおる直線と単位入射光線の交わる角度の計算
			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			// The abs makes Sta0 the acute angle to the normal line, whichever way H points.
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			// Snellの式から入射角度を導く
			if (N[0, i] <= 0)
			{
				// A negative index on the incoming side is used by its size. If sinS0 times the
				// ratio exceeds 1, Math.Asin returns NaN.
				Sta1 = Math.Asin(sinS0 * -N[0, i] / N[0, i + 1]);
			}
			else
			{
				Sta1 = Math.Asin(sinS0 * N[0, i] / N[0, i + 1]);
			}

			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);


			//' 現在の入射光線ベクトル******
			if (Sta0 > Sta1)
			{
				// Ct = sqrt(2 − 2cos(Sta0−Sta1)) = 2sin(|Sta0−Sta1|/2), the chord between the
				// incoming and outgoing unit vectors. Example: Sta0=30° with ratio 1/1.5 gives
				// Sta1≈19.47° and Ct≈0.183.
				At = cosS1 - cosS0;
				Bt = sinS0 - sinS1;
				Ct = Math.Sqrt(At * At + Bt * Bt);

				Kh = cosS1 + sinS1 * Math.Tan((Sta0 + Sta1) / 2);

				DHx = -L0x + Kh * Hx;
				DHy = -L0y + Kh * Hy;
				DHz = -L0z + Kh * Hz;
			}
			else
			{
				At = cosS0 - cosS1;
				Bt = sinS1 - sinS0;
				Ct = Math.Sqrt(At * At + Bt * Bt);

				Kh = cosS0 + sinS0 * Math.Tan((Sta0 + Sta1) / 2);

				DHx = L0x - Kh * Hx;
				DHy = L0y - Kh * Hy;
				DHz = L0z - Kh * Hz;
			}

			// A zero length means the ray travels along the normal and is not bent.
			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);

			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				L1x = L0x + Ct * DHx / ADH;
				L1y = L0y + Ct * DHy / ADH;
				L1z = L0z + Ct * DHz / ADH;
			}

			// Inverse of the L0 construction, so U and V keep the same slope convention at the
			// next surface.
			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);
		}

		//凸面鏡
		private void CAL_RAY_2(int i)
		{
			// Spherical mirror using the same intersection and normal as CAL_RAY_1. Sta1 equals
			// Sta0, and the path is then folded back into +z.
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//' ガウス平面上での収束/発散光線の交点計算
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				A = 1 + tanU0 * tanU0 + tanV0 * tanV0;
				B = -2 * (D[i] + 1 / aR[i + 1] + tanU0 * XB + tanV0 * YB);
				C = D[i] * D[i] + 2 * D[i] / aR[i + 1] + XB * XB + YB * YB;

				if (aR[i + 1] > 0) Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
				if (aR[i + 1] < 0) Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
			}

			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			//'***法線ベクトルの計算
			Hx = (-X[i + 1] + Ox[i + 1]) * aR[i + 1];
			Hy = (-Y[i + 1] + Oy[i + 1]) * aR[i + 1];

			if (aR[i + 1] == 0) { Hz = 1; }
			else { Hz = (-Z[i + 1] + D[i] + 1 / aR[i + 1]) * aR[i + 1]; }

			//'*** 入射光線ベクトルの計算**************
			L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			L0x = -tanU0 * L0z;
			L0y = -tanV0 * L0z;

			//'**球面鏡の計算**
			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			Sta1 = Sta0;
			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);

			//'現在の入射光線ベクトル
			Ct = 2 * sinS0;
			// DH = cosS0·H − L0 has length sinS0, so L1 = L0 + 2sinS0·DH/ADH = 2cosS0·H − L0. This
			// is L0 turned half a turn about the normal, when H·L0 is positive.
			Kh = cosS1;

			DHx = Kh * Hx - L0x;
			DHy = Kh * Hy - L0y;
			DHz = Kh * Hz - L0z;

			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);
			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				L1x = L0x + Ct * DHx / ADH;
				L1y = L0y + Ct * DHy / ADH;
				L1z = L0z + Ct * DHz / ADH;
			}


			// After conversion, z is mirrored about D[i] and U, V are negated so the trace
			// continues forward. For example, with D=50 a hit at 50.3 becomes 49.7.
			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);

			//面の反転
			Z[i + 1] = 2 * D[i] - Z[i + 1];
			U[i + 1] = -U[i + 1];
			V[i + 1] = -V[i + 1];
		}

		//リング光学素子（Diffractive optical element: DOE）
		private void CAL_RAY_3(int i)
		{
			double R;
			// Paraboloid (x−Ox)²+(y−Oy)² = 4K(D[i]−z), with K = 0.5/|aR|. Its vertex is at z=D[i]
			// and it opens toward −z.
			double K = Math.Abs(0.5 / aR[i + 1]);

			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//'*** ガウス平面上での収束/発散光線の交点計算
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				// With A = 0 the ray is parallel to the axis and the equation is linear. Example:
				// XB=2, K=1, D=10 gives z = −(4−40)/4 = 9, and 2² = 4·1·(10−9).
				A = tanU0 * tanU0 + tanV0 * tanV0;
				B = 2 * (2 * K - XB * tanU0 - YB * tanV0);
				C = XB * XB + YB * YB - 4 * D[i] * K;

				if (A == 0) { Z[i + 1] = -C / B; }
				else
				{
					// A ray with both |U| and |V| under π/2 counts as forward and takes the +
					// root; otherwise the other root and a negative L0z are used.
					if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2) { Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A); }
					else { Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A); }
				}
			}


			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			// R normalises the gradient (x−Ox, y−Oy, 2K) of the paraboloid, so H is a unit normal.
			R = Math.Sqrt(4 * K * K + (X[i + 1] - Ox[i + 1]) * (X[i + 1] - Ox[i + 1]) + (Y[i + 1] - Oy[i + 1]) * (Y[i + 1] - Oy[i + 1]));

			//'*** 法線ベクトルの計算
			Hx = -(-X[i + 1] + Ox[i + 1]) / R;
			Hy = -(-Y[i + 1] + Oy[i + 1]) / R;

			if (aR[i + 1] == 0) { Hz = 1; }
			else { Hz = 2 * K / R; }

			//'*** 入射光線ベクトルの計算**************
			if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2)
			{
				// Backward rays get a negative z component so that L0 still has slope (tanU0,
				// tanV0).
				L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			}
			else
			{
				L0z = -1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			}


			L0x = -tanU0 * L0z;
			L0y = -tanV0 * L0z;

			//'**球面鏡の計算**
			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			Sta1 = Sta0;
			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);

			//'*** 現在の入射光線ベクトル
			Ct = 2 * sinS0;
			Kh = cosS1;

			DHx = Kh * Hx - L0x;
			DHy = Kh * Hy - L0y;
			DHz = Kh * Hz - L0z;

			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);
			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				L1x = L0x + Ct * DHx / ADH;
				L1y = L0y + Ct * DHy / ADH;
				L1z = L0z + Ct * DHz / ADH;
			}

			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);

			//面の反転***
			Z[i + 1] = 2 * D[i] - Z[i + 1];
			U[i + 1] = -U[i + 1];
			V[i + 1] = -V[i + 1];
		}

		//凸面屈折レンズ
		private void CAL_RAY_4(int i)
		{
			// Cylinder lens: the sphere equation with the x terms removed, so the surface curves
			// only in y and its axis runs along x.
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//'*** ガウス平面上での収束/発散光線の交点計算
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				A = 1 + tanV0 * tanV0;
				B = -2 * (D[i] + 1 / aR[i + 1] + tanV0 * YB);
				C = D[i] * D[i] + 2 * D[i] / aR[i + 1] + YB * YB;

				if (aR[i + 1] > 0) Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
				if (aR[i + 1] < 0) Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
			}

			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			//'** 法線ベクトルの計算
			Hx = 0;
			// Hx is set to 0 above because the cylinder has no curvature in x.
			Hy = (-Y[i + 1] + Oy[i + 1]) * aR[i + 1];
			if (aR[i + 1] == 0) { Hz = 1; }
			else { Hz = (-Z[i + 1] + D[i] + 1 / aR[i + 1]) * aR[i + 1]; }

			//'**入射光線ベクトルの計算**************
			L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			L0x = -tanU0 * L0z;
			L0y = -tanV0 * L0z;

			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			//' Snellの式から入射角度を導く
			if (N[0, i] <= 0)
			{
				Sta1 = Math.Asin(sinS0 * -N[0, i] / N[0, i + 1]);
			}
			else
			{
				Sta1 = Math.Asin(sinS0 * N[0, i] / N[0, i + 1]);
			}

			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);

			//'**現在の入射光線ベクトル
			if (Sta0 > Sta1)
			{
				At = cosS1 - cosS0;
				Bt = sinS0 - sinS1;
				Ct = Math.Sqrt(At * At + Bt * Bt);

				Kh = cosS1 + sinS1 * Math.Tan((Sta0 + Sta1) / 2);

				DHx = -L0x + Kh * Hx;
				DHy = -L0y + Kh * Hy;
				DHz = -L0z + Kh * Hz;
			}
			else
			{
				At = cosS0 - cosS1;
				Bt = sinS1 - sinS0;
				Ct = Math.Sqrt(At * At + Bt * Bt);

				Kh = cosS0 + sinS0 * Math.Tan((Sta0 + Sta1) / 2);

				DHx = L0x - Kh * Hx;
				DHy = L0y - Kh * Hy;
				DHz = L0z - Kh * Hz;
			}

			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);
			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				L1x = L0x + Ct * DHx / ADH;
				L1y = L0y + Ct * DHy / ADH;
				L1z = L0z + Ct * DHz / ADH;
			}

			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);
		}

		//円筒レンズ
		private void CAL_RAY_5(int i)
		{
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			// These position values only choose the lens cell; CAL_RAY_4 then recomputes Z, X and
			// Y itself.
			Z[i + 1] = D[i];

			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			// Snaps the cell centre to the nearest multiple of pitch P. For example, P=2 and y=3.3
			// give floor(2.15)=2, so Oy=4. The value stays in Oy until the next call recomputes
			// it.
			Oy[i + 1] = P[i + 1] * Math.Floor(Y[i + 1] / P[i + 1] + 0.5);

			// Refracts at a cylinder centred on the chosen cell.
			CAL_RAY_4(i);
		}

		//開口制限
		private void CAL_RAY_6(int i)
		{
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			// The local H and V declared below hide the fields of the same name, so the angle
			// array is reached through this.V.
			tanV0 = Math.Tan(this.V[i]); // 屈折レンズ光線単位行列作成の元

			Z[i + 1] = D[i];
			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			double H = Math.Abs(X[i + 1]);
			double V = Math.Abs(Y[i + 1]);
			// Circular aperture of radius P around the axis. Ox and Oy are not used here. A point
			// exactly on the edge is blocked: P=5 with x=3, y=4 gives 25, which is not less than
			// 25.
			if (!(H * H + V * V < P[i + 1] * P[i + 1]))
			{
				SSf = 0;
			}

			// A blocked ray is still refracted so that later indexes are filled; only SSf marks it
			// as lost.
			CAL_RAY_1(i);
		}

		//矩形開口制限
		private void CAL_RAY_7(int i)
		{
			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			Z[i + 1] = D[i];
			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			//適当な評価面を置いて置いて矩形開口制限のスキャンを掛ける
			double Gx = Ox[i + 1];
			// Moves the centre to the nearest cell of a P×P2 grid anchored at the original offset.
			// For example, Gx=0, P=1.5 and x=2.0 give floor(1.83)=1, so Ox=1.5.
			double Gy = Oy[i + 1];
			Ox[i + 1] = Gx + P[i + 1] * Math.Floor((X[i + 1] - Gx) / P[i + 1] + 0.5);
			Oy[i + 1] = Gy + P2[i + 1] * Math.Floor((Y[i + 1] - Gy) / P2[i + 1] + 0.5);

			CAL_RAY_1(i);

			// Restores the offsets so the next ray starts from the original grid anchor.
			Ox[i + 1] = Gx;
			Oy[i + 1] = Gy;
		}

		//土星環状鏡
		private void CAL_RAY_8(int i)
		{
			// Reflection at a spheroid with semi-axis r0 along z, centred at D[i]−r0, and radius
			// R0 sideways. Its top is at z=D[i]. Local R0 hides the arc-radius field.
			double R;
			double r1;
			double r2;
			double r0;
			double R0;

			r1 = aR[i + 1];
			r2 = P[i + 1];

			// r0 is the mean and R0 the geometric mean of aR and P. For example, 2 and 8 give r0=5
			// and R0=4.
			r0 = (r1 + r2) / 2; //'中心リング半径
			R0 = Math.Sqrt(r1 * r2); //'中心リング光源からの光線の判定半径

			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//'中心リング
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				// This comes from substituting the line into (z+r0−D)²/r0² + ((x−Ox)²+(y−Oy)²)/R0²
				// = 1.
				A = 1 / (r0 * r0) + (tanU0 * tanU0 + tanV0 * tanV0) / (R0 * R0);
				B = 2 * (r0 - D[i]) / (r0 * r0) - 2 * (XB * tanU0 + YB * tanV0) / (R0 * R0);
				C = (r0 - D[i]) * (r0 - D[i]) / (r0 * r0) + (XB * XB + YB * YB) / (R0 * R0) - 1;


				if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2)
				{
					Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
					X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
					Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);
				} //'下に経路を変更
				else
				{
					// Backward rays take the other root, and the hit point's x and y change sign.
					Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
					X[i + 1] = -(X[i] - tanU0 * (Z[i + 1] - Z[i]));
					Y[i + 1] = -(Y[i] - tanV0 * (Z[i + 1] - Z[i]));
				}
			}


			//'リング
			double C0;
			// C0 is −R0² times the z part of the spheroid gradient. With the lateral terms, R
			// normalises the outward normal (x−Ox, y−Oy, −C0)/R.
			C0 = -R0 * R0 * (Z[i + 1] + r0 - D[i]) / (r0 * r0);

			R = Math.Sqrt(C0 * C0 + (X[i + 1] - Ox[i + 1]) * (X[i + 1] - Ox[i + 1]) + (Y[i + 1] - Oy[i + 1]) * (Y[i + 1] - Oy[i + 1]));

			//'*** 法線ベクトルの計算
			Hx = -(-X[i + 1] + Ox[i + 1]) / R;
			Hy = -(-Y[i + 1] + Oy[i + 1]) / R;

			if (aR[i + 1] == 0) { Hz = 1; }
			else
			{
				if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2) //'通常はこちら
				{
					Hz = -C0 / R;
					L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
					L0x = -tanU0 * L0z;
					L0y = -tanV0 * L0z;
				} //'元々倍の回転が必要かと思われるが、Math.PI/2を回転と思うからずれが生じる。
				else
				{
					// For backward rays L0 is built with the opposite signs, and L1 is negated
					// below to match.
					Hz = -C0 / R;        //'上下は逆転するが、光線角度は正の値としてセットする
					L0z = -1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0); //'atan(L0x / L0z)で答えが出ない場合は、L0zが0になると答えが出ない。
					L0x = tanU0 * L0z;
					L0y = tanV0 * L0z;
				}
			}

			//'**球面鏡の計算**
			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			Sta1 = Sta0;
			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);

			//'*** 現在の入射光線ベクトル
			Ct = 2 * sinS0;
			Kh = cosS1;

			if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2)
			{
				DHx = Kh * Hx - L0x;
				DHy = Kh * Hy - L0y;
				DHz = Kh * Hz - L0z;
			}
			else
			{
				DHx = Kh * Hx - L0x;
				DHy = Kh * Hy - L0y;
				DHz = Kh * Hz - L0z;
			}

			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);

			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				if (Math.Abs(U[i]) < System.Math.PI / 2 && Math.Abs(V[i]) < System.Math.PI / 2)
				{
					L1x = L0x + Ct * DHx / ADH;
					L1y = L0y + Ct * DHy / ADH;
					L1z = L0z + Ct * DHz / ADH;
				}
				else
				{
					L1x = -(L0x + Ct * DHx / ADH);
					L1y = -(L0y + Ct * DHy / ADH);
					L1z = -(L0z + Ct * DHz / ADH);
				}
			}


			// Converts as in the other routines, then folds about D[i] like the spherical mirror.
			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);

			//'面の反転***
			Z[i + 1] = 2 * D[i] - Z[i + 1];
			U[i + 1] = -U[i + 1];
			V[i + 1] = -V[i + 1];
		}

		//斜入射回折格子
		private void CAL_RAY_9(int i)
		{
			double D0;
			// D[i] is shifted only for this reflection and restored from D0 before the fold, which
			// uses the original value.
			D0 = D[i];
			// Tilts the sphere's centre by the angles P and P2 around the axis point.
			Ox[i + 1] = -Math.Sin(P[i + 1]) / aR[i + 1];
			Oy[i + 1] = -Math.Sin(P2[i + 1]) / aR[i + 1];

			double d1;
			// Axial distance from the centre to the sphere at the axis. Shifting D[i] by (1/aR −
			// d1) keeps the sphere passing through (0, 0, D0). Example: aR=0.01 and P=0.1 give
			// Ox≈−9.98, d1≈99.50 and a shift of about 0.50.
			d1 = Math.Sqrt(1 / (aR[i + 1] * aR[i + 1]) - Ox[i + 1] * Ox[i + 1] - Oy[i + 1] * Oy[i + 1]);

			if (aR[i + 1] < 0) { D[i] = D[i] + (-1 / aR[i + 1] - d1); }
			else { D[i] = D[i] - (1 / aR[i + 1] - d1); }

			tanU0 = Math.Tan(U[i]); // 屈折レンズ光線単位行列作成の元
			tanV0 = Math.Tan(V[i]); // 屈折レンズ光線単位行列作成の元

			//'*** ガウス平面上での収束/発散光線の交点計算
			XB = X[i] + tanU0 * Z[i] - Ox[i + 1];
			YB = Y[i] + tanV0 * Z[i] - Oy[i + 1];

			// From here the intersection, normal and reflection are the same as in CAL_RAY_2,
			// using the shifted D[i] and the tilted centre.
			if (aR[i + 1] == 0) { Z[i + 1] = D[i]; }
			else
			{
				A = 1 + tanU0 * tanU0 + tanV0 * tanV0;
				B = -2 * (D[i] + 1 / aR[i + 1] + tanU0 * XB + tanV0 * YB);
				C = D[i] * D[i] + 2 * D[i] / aR[i + 1] + XB * XB + YB * YB;

				if (aR[i + 1] > 0) Z[i + 1] = (-B - Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
				if (aR[i + 1] < 0) Z[i + 1] = (-B + Math.Sqrt(B * B - 4 * A * C)) / (2 * A);
			}

			X[i + 1] = X[i] - tanU0 * (Z[i + 1] - Z[i]);
			Y[i + 1] = Y[i] - tanV0 * (Z[i + 1] - Z[i]);

			//' 法線ベクトルの計算
			Hx = (-X[i + 1] + Ox[i + 1]) * aR[i + 1];
			Hy = (-Y[i + 1] + Oy[i + 1]) * aR[i + 1];
			if (aR[i + 1] == 0) { Hz = 1; }
			else { Hz = (-Z[i + 1] + D[i] + 1 / aR[i + 1]) * aR[i + 1]; }

			//***** 入射光線ベクトルの計算**************

			L0z = 1 / Math.Sqrt(1 + tanU0 * tanU0 + tanV0 * tanV0);
			L0x = -tanU0 * L0z;
			L0y = -tanV0 * L0z;

			//'*球面鏡の計算**
			Sta0 = Math.Acos(Math.Abs(Hx * L0x + Hy * L0y + Hz * L0z));
			sinS0 = Math.Sin(Sta0);
			cosS0 = Math.Cos(Sta0);

			Sta1 = Sta0;
			sinS1 = Math.Sin(Sta1);
			cosS1 = Math.Cos(Sta1);

			//'現在の入射光線ベクトル
			Ct = 2 * sinS0;
			Kh = cosS1;

			DHx = Kh * Hx - L0x;
			DHy = Kh * Hy - L0y;
			DHz = Kh * Hz - L0z;

			ADH = Math.Sqrt(DHx * DHx + DHy * DHy + DHz * DHz);

			if (ADH == 0)
			{
				L1x = L0x;
				L1y = L0y;
				L1z = L0z;
			}
			else
			{
				L1x = L0x + Ct * DHx / ADH;
				L1y = L0y + Ct * DHy / ADH;
				L1z = L0z + Ct * DHz / ADH;
			}

			U[i + 1] = -Math.Atan(L1x / L1z);
			V[i + 1] = -Math.Atan(L1y / L1z);

			D[i] = D0;
			// Subtracts twice each tilt angle from the output angles before the fold negates them.
			U[i + 1] = U[i + 1] - 2 * P[i + 1];
			V[i + 1] = V[i + 1] - 2 * P2[i + 1];

			//'面の反転***
			Z[i + 1] = 2 * D[i] - Z[i + 1];
			U[i + 1] = -U[i + 1];
			V[i + 1] = -V[i + 1];
		}
	}
}
