using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.Utility
{
	/// <summary>Automatically tiles the bounds of forms over the available screen area.</summary>
	public class Tiler
	{
		/// <summary>Constructor</summary>
		public Tiler()
		{
			mXSize = 1;
			mYSize = 1;
		}
		
		/// <summary>Sets the number of tiles in x and y to create the most "square" configuration.</summary>
		/// <param name="numTiles">Number of tiles.</param>
		public void SetNumTiles(int numTiles)
		{
			mXSize = 1;
			mYSize = 1;
			// Columns grow first, so mXSize ends equal to mYSize or one more. For 5 tiles the grid
			// goes 1x1, 2x1, 2x2, 3x2, and six cells cover five. Zero or negative counts keep 1x1.
			while (mXSize * mYSize < numTiles)
			{
				if (mXSize <= mYSize)
					mXSize++;
				else
					mYSize++;
			}
		}

		/// <summary>Returns the position for a particular tile.</summary>
		/// <param name="tileIndex">Index of the tile for which you need the position.</param>
		/// <param name="x">X coordinate of the tile position returned.</param>
		/// <param name="y">Y coordinate of the tile position returned.</param>
		public void GetTilePosition(int tileIndex, out int x, out int y)
		{
			// Tiles are numbered row by row: with 3 columns, tile 4 lands at x = 1, y = 1.
			y = tileIndex / mXSize;
			x = tileIndex % mXSize;
		}

		/// <summary>Assigns a tiled position to all the forms, in the order of the collection.</summary>
		/// <param name="forms">ICollection of all forms to tile.</param>
		/// <param name="bounds">Rectangle whose size is divided among all forms.</param>
		public void TileWindows(ICollection forms, Rectangle bounds)
		{
			SetNumTiles(forms.Count);
			IEnumerator enumerator = forms.GetEnumerator();

			int tileIndex = 0;
			// Integer division drops remainders: 1000 pixels over 3 columns gives 333 each and
			// leaves 1 pixel unused. An empty collection still divides by 1, and the loop does not
			// run.
			int sizeX = bounds.Width / mXSize;
			int sizeY = bounds.Height / mYSize;
			while (enumerator.MoveNext())
			{
				int x, y;
				GetTilePosition(tileIndex, out x, out y);
				((Form) enumerator.Current).Bounds = new Rectangle(bounds.X + x * sizeX, bounds.Y + y * sizeY, sizeX, sizeY);
				tileIndex++;
			}
		}
		
		int mXSize;
		int mYSize;
	}
}
