/*
 * Stores a fixed-size two-dimensional grid of cells addressed by row and column keys, each key
 * mapped once to its array index in the constructor. All reads and writes go through these
 * key-to-index maps. Deleting a row or column only removes its key: its cells stay in the array
 * and are still visited by GetEnumerator, while Count, GetRow and GetColumn see only the remaining
 * keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace TelvoRa.Tools
{
  // Table container optimized for data access. The tables are not meant to
  // support row/column insertion and deletion. Such operations are supposed
  // to be done on complementary containers (DB when in doubt). The table
  // container support data row/column removal only in a "logical sense'.
  [SuppressMessage("ReSharper", "InconsistentNaming")]
  public class Table<CellT, RowT, ColT>
  {
    public Table(List<RowT> rows, List<ColT> cols)
    {
      int row_idx = 0;
      foreach(var r in rows)
        mRowIdxs[r] = row_idx++;

      int col_idx = 0;
      foreach(var c in cols)
        mColIdxs[c] = col_idx++;

      // The dimensions come from the key counts, so the grid cannot grow afterwards.
      mCells = Array.CreateInstance(
          typeof (CellT),
          mRowIdxs.Count,
          mColIdxs.Count
        );
    }

    public bool HasRow(RowT r)
    {
      return mRowIdxs.ContainsKey(r);
    }

    public bool HasColumn(ColT c)
    {
      return mColIdxs.ContainsKey(c);
    }

    public CellT[] GetRow(RowT r)
    {
      // An unknown or deleted key throws KeyNotFoundException here and in the indexer.
      var r_idx = mRowIdxs[r];
      var row = new CellT[mColIdxs.Count];

      int i = 0;
      // Cells follow the column map's enumeration order and skip deleted columns, so the result
      // has mColIdxs.Count entries.
      foreach(var c in mColIdxs.Values)
        row[i++] = (CellT)mCells.GetValue(r_idx, c);

      return row;
    }

    public CellT[] GetColumn(ColT c)
    {
      var c_idx = mColIdxs[c];
      var col = new CellT[mRowIdxs.Count];

      int i = 0;
      foreach(var r in mRowIdxs.Values)
        col[i++] = (CellT)mCells.GetValue(r, c_idx);

      return col;
    }

    public CellT this[RowT r, ColT c]
    {
      get
      {
        var r_idx = mRowIdxs[r];
        var c_idx = mColIdxs[c];
        return (CellT)mCells.GetValue(r_idx, c_idx);
      }
      set
      {
        var r_idx = mRowIdxs[r];
        var c_idx = mColIdxs[c];
        mCells.SetValue(value, r_idx, c_idx);
      }
    }

    public void DeleteRow(RowT r)
    {
      mRowIdxs.Remove(r);
    }

    public void DeleteColumn(ColT c)
    {
      mColIdxs.Remove(c);
    }

    public IEnumerator GetEnumerator()
    {
      return mCells.GetEnumerator();
    }

    public int Count
    {
      // Counts only cells whose row and column keys both remain: 3 rows by 4 columns with one row
      // deleted gives 8.
      get { return mRowIdxs.Count * mColIdxs.Count; }
    }

    public class TablePredicate<T>
    {
      public TablePredicate(Table<CellT, RowT, ColT> outer)
      {
      }

      /// <summary>
      /// Returns the negation of mPred, which must be set before this is called.
      /// </summary>
      public bool Not(T obj)
      {
        return !mPred(obj);
      }

      public Predicate<T> mPred;
    }

    private readonly Dictionary<ColT, int> mColIdxs = new Dictionary<ColT, int>();
    private readonly Dictionary<RowT, int> mRowIdxs = new Dictionary<RowT, int>();

    private readonly Array mCells;
  } // class Table
} // namespace TelvoRa.Tools
