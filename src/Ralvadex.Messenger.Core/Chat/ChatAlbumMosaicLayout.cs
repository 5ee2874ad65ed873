/*
 * Computes album tile rectangles and total height from the photo count and the available width,
 * using a 4-unit gap. Counts 2 to 10 each have a fixed arrangement. Every other count, including 0
 * and 1, falls back to a three-column grid. Sizes scale with the width, so height follows width.
 * Tile indices run from 0 in the order the photos should fill them.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Текущая мозаика чата — 4 px между ячейками, скругление 8.</summary>
public static class ChatAlbumMosaicLayout
{
    public const double Gap = 4;
    public const double ThumbCorner = 8;
    public const double BubbleInset = 2;

    public readonly record struct Tile(int Index, double X, double Y, double Width, double Height);

    public readonly record struct Result(double Height, IReadOnlyList<Tile> Tiles);

    // Без хардкода ~280 — высота считается от доступной ширины внутреннего контента.
    public static Result Layout(int count, double width)
    {
        // A count of 0 or less is treated as 1. A width below 1 is raised to 1.
        var n = Math.Max(count, 1);
        var g = Gap;
        var w = Math.Max(1, width);

        switch (n)
        {
            case 2:
            {
                // Two equal squares side by side. Example: width 304 gives cell (304 - 4) / 2 =
                // 150, so the height is 150.
                var cell = (w - g) / 2;
                return new Result(cell, new[]
                {
                    new Tile(0, 0, 0, cell, cell),
                    new Tile(1, cell + g, 0, cell, cell)
                });
            }

            case 3:
            {
                var leftW = (w - g) / 2;
                // The left tile is a 3:4 portrait and the right column splits its height into two
                // tiles around one gap. Example: width 304 gives left 150×200, and each right tile
                // is (200 - 4) / 2 = 98 high.
                var leftH = leftW * 4 / 3;
                var rightH = (leftH - g) / 2;
                return new Result(leftH, new[]
                {
                    new Tile(0, 0, 0, leftW, leftH),
                    new Tile(1, leftW + g, 0, leftW, rightH),
                    new Tile(2, leftW + g, rightH + g, leftW, rightH)
                });
            }

            case 4:
            {
                var cell = (w - g) / 2;
                // A 2×2 grid, so the height is two cells plus one gap.
                return new Result(cell * 2 + g, new[]
                {
                    new Tile(0, 0, 0, cell, cell),
                    new Tile(1, cell + g, 0, cell, cell),
                    new Tile(2, 0, cell + g, cell, cell),
                    new Tile(3, cell + g, cell + g, cell, cell)
                });
            }

            case 5:
            {
                // Первый ряд: широкая и узкая ячейки, второй ряд — три квадрата.
                var cellB = (w - 2 * g) / 3;          // квадраты второго ряда
                // The first row is as tall as the squares of the second row, so the height is two
                // equal rows plus one gap.
                var cellAh = cellB;                   // высота первого ряда
                var narrowW = (w - g) / 3;            // узкая ячейка первого ряда
                // The wide and narrow tiles together fill exactly w. Example: width 304 gives
                // narrow 100 and wide 200, while the bottom squares are (304 - 8) / 3 ≈ 98.67.
                var hero = w - g - narrowW;           // широкая ячейка — 2/3 от (ширина - GAP)

                return new Result(cellAh + g + cellB, new[]
                {
                    new Tile(0, 0, 0,           hero,            cellAh),
                    new Tile(1, hero + g,       0,               narrowW, cellAh),
                    new Tile(2, 0,               cellAh + g,      cellB, cellB),
                    new Tile(3, cellB + g,       cellAh + g,      cellB, cellB),
                    new Tile(4, (cellB + g) * 2, cellAh + g,      cellB, cellB)
                });
            }

            case 6:
            {
                // Three columns by two rows. The x and y positions step by cell plus gap.
                var cell = (w - 2 * g) / 3;
                var tiles = new List<Tile>(6);
                for (var r = 0; r < 2; r++)
                    for (var c = 0; c < 3; c++)
                    {
                        var i = r * 3 + c;
                        tiles.Add(new Tile(i, c * (cell + g), r * (cell + g), cell, cell));
                    }

                return new Result(cell * 2 + g, tiles);
            }

            case 7:
            {
                // Два ряда по два крупных квадрата, третий ряд — три ячейки.
                var big = (w - g) / 2;
                var cellB2 = (w - 2 * g) / 3;

                // Two rows of large squares, then a row of three smaller cells. Example: width 304
                // gives big 150 and small ≈98.67, so the height is 154 × 2 + 98.67 ≈ 406.67.
                return new Result((big + g) * 2 + cellB2, new[]
                {
                    new Tile(0, 0, 0,                  big,     big),
                    new Tile(1, big + g,               0,       big,     big),
                    new Tile(2, 0,                     big + g, big,     big),
                    new Tile(3, big + g,               big + g, big,     big),
                    new Tile(4, 0,                     (big + g) * 2, cellB2, cellB2),
                    new Tile(5, cellB2 + g,            (big + g) * 2, cellB2, cellB2),
                    new Tile(6, (cellB2 + g) * 2,      (big + g) * 2, cellB2, cellB2)
                });
            }

            case 8:
            {
                // Four columns by two rows, so the cells are narrower than in the six-photo
                // layout.
                var cell = (w - 3 * g) / 4;
                var tiles = new List<Tile>(8);
                for (var r = 0; r < 2; r++)
                    for (var c = 0; c < 4; c++)
                    {
                        var i = r * 4 + c;
                        tiles.Add(new Tile(i, c * (cell + g), r * (cell + g), cell, cell));
                    }

                return new Result(cell * 2 + g, tiles);
            }

            case 9:
            {
                var cell = (w - 2 * g) / 3;
                var tiles = new List<Tile>(9);
                for (var r = 0; r < 3; r++)
                    for (var c = 0; c < 3; c++)
                    {
                        var i = r * 3 + c;
                        tiles.Add(new Tile(i, c * (cell + g), r * (cell + g), cell, cell));
                    }

                // Three rows of three, with two gaps between the rows.
                return new Result(cell * 3 + 2 * g, tiles);
            }

            case 10:
            {
                var big = (w - g) / 2;
                var cell = (w - 2 * g) / 3;
                var half = (w - g) / 2;
                var tiles = new List<Tile>(10)
                {
                    new(0, 0, 0, big, big),
                    new(1, big + g, 0, w - big - g, big)
                };
                for (var r = 0; r < 2; r++)
                    for (var c = 0; c < 3; c++)
                    {
                        // Indices 2 to 7 fill two three-column rows placed under the top pair.
                        var i = 2 + r * 3 + c;
                        tiles.Add(new Tile(i, c * (cell + g), big + g + r * (cell + g), cell, cell));
                    }

                var lastY = big + g + 2 * (cell + g);
                // The last row holds two half-width tiles with the height of a grid cell. That
                // row's height is the third cell counted in the result below.
                tiles.Add(new Tile(8, 0, lastY, half, cell));
                tiles.Add(new Tile(9, half + g, lastY, half, cell));

                return new Result(big + g + cell * 3 + 2 * g, tiles);
            }

            default:
            {
                var cell = (w - 2 * g) / 3;
                // Rounds up to whole rows. Example: 11 photos gives (11 + 2) / 3 = 4 rows, and a
                // height of 4·cell + 3·gap. One photo gives a single cell that is a third of the
                // width.
                var rows = (n + 3 - 1) / 3;
                var tiles = new List<Tile>(n);
                for (var i = 0; i < n; i++)
                {
                    var row = i / 3;
                    var col = i % 3;
                    tiles.Add(new Tile(i, col * (cell + g), row * (cell + g), cell, cell));
                }

                return new Result(rows * cell + (rows - 1) * g, tiles);
            }
        }
    }
}
