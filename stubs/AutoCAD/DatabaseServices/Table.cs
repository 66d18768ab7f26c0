// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// AutoCAD's CellAlignment has nine values, which are top, middle and bottom, each with left,
    /// center and right. This stub declares only MiddleCenter.
    /// </summary>
    public enum CellAlignment
    {
        MiddleCenter,
    }

    /// <summary>A table: rows and columns of text cells, placed at its top left corner.</summary>
    public partial class Table : Entity
    {
        private List<Row> _rows = new List<Row>();
        private List<Column> _columns = new List<Column>();
        private Cell[,] _cells = new Cell[0, 0];

        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public int NumRows => _rows.Count;
        public int NumColumns => _columns.Count;
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public CellRange Cells => new CellRange(this);

        public void SetSize(int rows, int columns)
        {
            var cells = new Cell[rows, columns];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    cells[r, c] = r < _cells.GetLength(0) && c < _cells.GetLength(1) ? _cells[r, c] : new Cell();
                }
            }

            _cells = cells;
            while (_rows.Count < rows) _rows.Add(new Row());
            if (_rows.Count > rows) _rows.RemoveRange(rows, _rows.Count - rows);
            while (_columns.Count < columns) _columns.Add(new Column());
            if (_columns.Count > columns) _columns.RemoveRange(columns, _columns.Count - columns);
        }

        /// <summary>Lays the cells out; the sizes are kept as set.</summary>
        public void GenerateLayout() { }

        /// <summary>Moves the position and scales row heights, column widths and text heights.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            double factor = Vector3d.XAxis.TransformBy(transform).Length;
            Position = Position.TransformBy(transform);
            foreach (var row in _rows) row.Height *= factor;
            foreach (var column in _columns) column.Width *= factor;
            foreach (var cell in _cells)
            {
                if (cell.TextHeight.HasValue) cell.TextHeight *= factor;
            }
        }

        public override object Clone()
        {
            var copy = (Table)base.Clone();
            copy._rows = _rows.ConvertAll(r => new Row { Height = r.Height });
            copy._columns = _columns.ConvertAll(c => new Column { Width = c.Width });
            copy._cells = new Cell[_cells.GetLength(0), _cells.GetLength(1)];
            for (int r = 0; r < _cells.GetLength(0); r++)
            {
                for (int c = 0; c < _cells.GetLength(1); c++)
                {
                    var cell = _cells[r, c];
                    copy._cells[r, c] = new Cell { TextString = cell.TextString, TextHeight = cell.TextHeight, Alignment = cell.Alignment };
                }
            }

            return copy;
        }

        public sealed class RowsCollection
        {
            private readonly Table _table;
            internal RowsCollection(Table table) { _table = table; }
            public Row this[int index] => _table._rows[index];
            public int Count => _table._rows.Count;
        }

        public sealed class ColumnsCollection
        {
            private readonly Table _table;
            internal ColumnsCollection(Table table) { _table = table; }
            public Column this[int index] => _table._columns[index];
            public int Count => _table._columns.Count;
        }

        public sealed class CellRange
        {
            private readonly Table _table;
            internal CellRange(Table table) { _table = table; }
            public Cell this[int row, int column] => _table._cells[row, column];
        }
    }

    public partial class Row
    {
        public double Height { get; set; } = 1.0;
    }

    public partial class Column
    {
        public double Width { get; set; } = 2.5;
    }

    public partial class Cell
    {
        public string TextString { get; set; } = "";
        public double? TextHeight { get; set; }
        public CellAlignment? Alignment { get; set; }
    }
}
