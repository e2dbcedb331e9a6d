/*
 * Remembers the last reported size and runs one of two async callbacks when the size changes,
 * choosing landscape when width exceeds height.
 */
using System;
using System.Threading.Tasks;

namespace Renvedor.Utilities
{
    public class OrientationUtility
    {
        public Func<Task> OnLandscape { get; set; }
        public Func<Task> OnPortrait { get; set; }

        private double width;
        private double height;

        public async Task HandleSizeChange(double width, double height)
        {
            // The stored size starts at 0×0, so a repeated size does nothing. 800×600 followed by
            // 600×600 fires landscape and then portrait, and a square counts as portrait.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;
                if (width > height)
                {
                    await OnLandscape();
                }
                else
                {
                    await OnPortrait();
                }
            }
        }
    }
}
