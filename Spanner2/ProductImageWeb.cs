using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Spanner2
{
    /// <summary>
    /// Fetches and fills the image candidates of the product image suggestions.
    /// </summary>
    public static class ProductImageWeb
    {
        /// <summary>
        /// Downloads the candidate's image and fills the candidate on the UI thread; a failed or
        /// cancelled download, or data that is not an image, marks the candidate Failed with the
        /// reason in Problem.
        /// </summary>
        public static async Task Load(ImageCandidate candidate, ProductObj product, Dispatcher ui, CancellationToken token)
        {
            try
            {
                byte[] data;
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, candidate.Url))
                {
                    if (!string.IsNullOrEmpty(candidate.PageUrl)) request.Headers.Referrer = new Uri(candidate.PageUrl);
                    using (HttpResponseMessage response = await App.WebClient.SendAsync(request, token))
                    {
                        response.EnsureSuccessStatusCode();
                        data = await response.Content.ReadAsByteArrayAsync(token);
                    }
                }
                BitmapSource image = Decode(data);
                await ui.InvokeAsync(() =>
                {
                    // The address carries the product's code when the image was found for it.
                    candidate.BarcodeMatch = !string.IsNullOrEmpty(product?.ID) && (candidate.Url ?? string.Empty).Contains(product.ID);
                    Fill(candidate, image);
                });
            }
            catch (Exception ex)
            {
                string problem = ex is OperationCanceledException ? "Timed out" : ex.Message;
                await ui.InvokeAsync(() =>
                {
                    candidate.Problem = problem;
                    candidate.Status = "Failed";
                });
            }
        }

        /// <summary>
        /// Puts the image in the candidate with the width/height ratio of its content (its
        /// background cleared and trimmed). A null image marks the candidate Failed.
        /// </summary>
        public static void Fill(ImageCandidate candidate, BitmapSource image)
        {
            if (image == null)
            {
                candidate.Problem = "No image";
                candidate.Status = "Failed";
                return;
            }
            candidate.Image = image;
            BitmapSource content = ProductImageFunctions.CleanTrimResize(image, 10, 0);
            candidate.ContentAspect = content != null && content.PixelHeight > 0 ? (double)content.PixelWidth / content.PixelHeight : null;
            candidate.Status = "Loaded";
        }

        private static BitmapSource Decode(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }
    }
}
