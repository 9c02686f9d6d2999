/*
 * Renders a radio station's square image and title into a 173×173 JPEG and uses it as a Start tile
 * image. CreateTile pins a new tile that opens NowPlayingPage for that station, and UpdateTile
 * redraws an existing tile from new tile data. Both methods follow the same order: they subscribe
 * to ImageOpened, then set UriSource to start the download, and only when the image has opened do
 * they draw, save and touch the tile. The JPEG is saved under Shared/ShellContent and named after
 * the last segment of the image URL, so the same URL always rewrites the same file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Shell;
using System.Linq;
using GarmeVik.Services;
using GarmeVik.Helpers.TileControl;
using Microsoft.Phone.Reactive;

namespace GarmeVik.Helpers
{
    public class TilesHelper
    {
        public static void CreateTile(RadioNodeBase radioNodeBase)
        {
            BitmapImage bitmapImage = new BitmapImage();
            // None makes the bitmap load as soon as UriSource is set, instead of waiting until it
            // is shown on screen, since this bitmap is never displayed.
            bitmapImage.CreateOptions = BitmapCreateOptions.None;

            // ObserveOnDispatcher moves the handler to the UI thread, where the TileFront control
            // can be created and rendered into a WriteableBitmap.
            Observable.FromEvent<RoutedEventArgs>(bitmapImage, "ImageOpened").ObserveOnDispatcher().Subscribe(oBmp =>
                {
                    var bmp = oBmp.Sender as BitmapImage;

                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        var fileName = radioNodeBase.SquareImageUrl.Substring(radioNodeBase.SquareImageUrl.LastIndexOf("/"), radioNodeBase.SquareImageUrl.Length - radioNodeBase.SquareImageUrl.LastIndexOf("/"));
                        // Images that tiles load through isostore: URIs have to sit under
                        // Shared/ShellContent.
                        string trimmedAbsolutePath = "Shared/ShellContent/" + fileName;
                        using (var isoFileStream = new IsolatedStorageFileStream(trimmedAbsolutePath, FileMode.Create, FileAccess.Write, isolatedStorage))
                        {
                            var wb = new WriteableBitmap(173, 173);
                            var tileFront = new TileFront();
                            // A title longer than 14 characters is cut to its first 14 characters
                            // plus "...", so a 20-character title is drawn as 17 characters.
                            tileFront.Initialize(bmp, radioNodeBase.Title.Length > 14 ? radioNodeBase.Title.Substring(0, 14) + "..." : radioNodeBase.Title);
                            wb.Render(tileFront, null);
                            wb.Invalidate();
                            // The arguments are stream, width 173, height 173, orientation 0 and
                            // JPEG quality 100.
                            wb.SaveJpeg(isoFileStream, 173, 173, 0, 100);
                            // A tile already pinned for this GuideId (the one that ends its URI) is
                            // left as it is, so pinning twice never makes a duplicate tile; only
                            // the image file is rewritten.
                            var appTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("GuideId=" + radioNodeBase.GuideId));
                            if (appTile == null)
                            {
                                // Create the new tile data
                                var tileData = new StandardTileData()
                                {
                                    BackgroundImage = new Uri("isostore:/" + trimmedAbsolutePath)
                                };
                                // The tile's URI ends with "GuideId=<id>", which is the suffix the
                                // ActiveTiles lookup above matches on.
                                ShellTile.Create(new Uri("/Views/NowPlayingPage.xaml?GuideId=" + radioNodeBase.GuideId, UriKind.Relative), tileData);
                            }
                        }
                    }
                });

            // Setting the source starts the load, so it comes after the subscription and the event
            // cannot be missed. If the image never opens, no file or tile is made.
            bitmapImage.UriSource = new Uri(radioNodeBase.SquareImageUrl);
        }

        public static void UpdateTile(StandardTileData upData, ShellTile tile)
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.CreateOptions = BitmapCreateOptions.None;

            Observable.FromEvent<RoutedEventArgs>(bitmapImage, "ImageOpened").ObserveOnDispatcher().Subscribe(oBmp =>
            {
                var bmp = oBmp.Sender as BitmapImage;

                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // upData.BackgroundImage is both the download source and the source of the
                    // saved file's name, so it must not be null.
                    var imageUrl = upData.BackgroundImage.ToString();
                    var fileName = imageUrl.Substring(imageUrl.LastIndexOf("/"), imageUrl.Length - imageUrl.LastIndexOf("/"));
                    string trimmedAbsolutePath = "Shared/ShellContent/" + fileName;
                    using (var isoFileStream = new IsolatedStorageFileStream(trimmedAbsolutePath, FileMode.Create, FileAccess.Write, isolatedStorage))
                    {
                        var wb = new WriteableBitmap(173, 173);
                        var tileFront = new TileFront();
                        // The title is drawn into the image as given, with no shortening here.
                        tileFront.Initialize(bmp, upData.Title);
                        wb.Render(tileFront, null);
                        wb.Invalidate();
                        wb.SaveJpeg(isoFileStream, 173, 173, 0, 100);
                        // Create the new tile data
                        var tileData = new StandardTileData()
                        {
                            BackgroundImage = new Uri("isostore:/" + trimmedAbsolutePath),
                            BackContent = upData.BackContent
                        };
                        // Only the new image and upData.BackContent go into the update, so the
                        // title reaches the tile only through the rendered picture.
                        tile.Update(tileData);
                    }
                }
            });

            bitmapImage.UriSource = upData.BackgroundImage;
        }
    }
}
