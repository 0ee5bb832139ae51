/*
 * Finds 8-connected groups of set pixels by scanning the bitmap row by row and flood-filling from
 * each unvisited set pixel with an explicit stack. Each group's bounding box is tracked during the
 * fill. Groups whose box falls outside the size bounds in the options are dropped. Every other
 * group is copied into a new bitmap cropped to its box, together with the box's page offset.
 * Scanning stops once MaxComponents groups have been kept.
 */
namespace AlnoTo.Imaging;

public static class Jbig2ConnectedComponents
{
    public static IReadOnlyList<Jbig2Component> Find(
        Jbig2Bitmap? bitmap,
        Jbig2ComponentOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        Jbig2ComponentOptions settings = options ?? new Jbig2ComponentOptions();
        int width = bitmap.Width;
        int height = bitmap.Height;
        // One flag per pixel, set when the pixel is pushed, so no pixel enters the stack twice and
        // each belongs to one group.
        var visited = new bool[width * height];
        List<Jbig2Component> components = [];
        Stack<int> stack = new();
        List<int> pixels = [];
        // Only kept components count toward the cap, so dropped groups never end the scan early.
        for (int y = 0; y < height && components.Count < settings.MaxComponents; y++)
        {
            for (int x = 0; x < width && components.Count < settings.MaxComponents; x++)
            {
                int index = y * width + x;
                if (visited[index] || bitmap.Get(x, y) == 0)
                {
                    continue;
                }

                // Holds the flat indices of the current group so they can be copied out once its
                // final box is known.
                pixels.Clear();
                visited[index] = true;
                stack.Push(index);
                int minX = x;
                int maxX = x;
                int minY = y;
                int maxY = y;
                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    int currentX = current % width;
                    int currentY = current / width;
                    pixels.Add(current);
                    minX = Math.Min(minX, currentX);
                    maxX = Math.Max(maxX, currentX);
                    minY = Math.Min(minY, currentY);
                    maxY = Math.Max(maxY, currentY);
                    // The 3x3 neighbourhood includes the pixel itself, which is skipped as already
                    // visited, and its diagonals, so corner-touching pixels join the same group.
                    for (int yy = -1; yy <= 1; yy++)
                    {
                        for (int xx = -1; xx <= 1; xx++)
                        {
                            int nx = currentX + xx;
                            int ny = currentY + yy;
                            // Unsigned casts turn negative coordinates into large values, so one
                            // comparison per axis rejects both edges.
                            if ((uint)nx >= (uint)width || (uint)ny >= (uint)height)
                            {
                                continue;
                            }

                            int neighbor = ny * width + nx;
                            if (visited[neighbor] || bitmap.Get(nx, ny) == 0)
                            {
                                continue;
                            }

                            visited[neighbor] = true;
                            stack.Push(neighbor);
                        }
                    }
                }

                // Example: pixels spanning x 3 to 5 give a width of 5 - 3 + 1 = 3.
                int componentWidth = maxX - minX + 1;
                int componentHeight = maxY - minY + 1;
                // A dropped group stays marked visited, so its pixels are not scanned again.
                if (componentWidth < settings.MinWidth
                    || componentHeight < settings.MinHeight
                    || componentWidth > settings.MaxWidth
                    || componentHeight > settings.MaxHeight)
                {
                    continue;
                }

                var component = new Jbig2Bitmap(componentWidth, componentHeight);
                foreach (int pixel in pixels)
                {
                    // Each index is split back into x and y and shifted by the box origin, so the
                    // box's top-left pixel lands at (0, 0).
                    component.Set(pixel % width - minX, pixel / width - minY, 1);
                }

                components.Add(new Jbig2Component(component, minX, minY));
            }
        }

        return components;
    }
}
