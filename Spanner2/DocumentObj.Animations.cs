using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    // The document's animations as the main window's menus reach them: add, clone, edit (in the
    // animation window), delete, and add the current view as a camera movement. Each is an undo step.
    public partial class DocumentObj
    {
        public void AddAnimation()
        {
            AnimationObj animation = new AnimationObj(this) { Name = SpannerLanguage.Animation + " " + (Animations.Count + 1).ToString() };
            AddAndDo(new DoingObj(this) { doingAction = "Add Animation", targetObject = animation, index1 = Animations.Count });
        }

        public void CloneAnimation(AnimationObj animation)
        {
            AnimationObj clone = new AnimationObj(this);
            // The clone takes the animation's settings, movements, actions, facades, blocks and
            // images the way an edit of it is applied (without the refresh that follows an edit).
            new DoingObj(this)
            {
                doingAction = "Edit Animation",
                targetObject = clone,
                referenceObject1 = clone.SettingsString(),
                referenceObject2 = animation.SettingsString(),
                referenceObject3 = new List<Tuple<string, BitmapSource>>(),
                referenceObject4 = AnimationImages(animation)
            }.EditAnimation(false);
            clone.Name = animation.Name + " " + SpannerLanguage.Copy;
            AddAndDo(new DoingObj(this) { doingAction = "Clone Animation", targetObject = clone, index1 = Animations.Count });
        }

        /// <summary>
        /// Opens the animation window on the animation; what it changed is kept as one undo step.
        /// </summary>
        public void EditAnimation(AnimationObj animation)
        {
            string before = animation.SettingsString();
            List<Tuple<string, BitmapSource>> imagesBefore = AnimationImages(animation);
            new SpannerAnimation(animation) { Owner = Application.Current.MainWindow }.ShowDialog();
            string after = animation.SettingsString();
            List<Tuple<string, BitmapSource>> imagesAfter = AnimationImages(animation);
            if (after != before || !imagesAfter.Select(t => t.Item1 + t.Item2.GetHashCode()).SequenceEqual(imagesBefore.Select(t => t.Item1 + t.Item2.GetHashCode())))
            {
                AddUndo(new DoingObj(this) { doingAction = "Edit Animation", targetObject = animation, referenceObject1 = before, referenceObject2 = after, referenceObject3 = imagesBefore, referenceObject4 = imagesAfter });
            }
        }

        public void DeleteAnimation(AnimationObj animation)
        {
            AddAndDo(new DoingObj(this) { doingAction = "Delete Animation", targetObject = animation });
        }

        /// <summary>Adds the planogram's current view to the end of the animation's camera movements.</summary>
        public void AddViewPoint(AnimationObj animation, PlanogramObj planogram)
        {
            AddAndDo(new DoingObj(this) { doingAction = "Add View Point", targetObject = animation, referenceObject1 = new AnimationMovementObj(animation, planogram), index1 = animation.Movements.Count });
        }

        /// <summary>
        /// Each animation for the document file: its settings string, then its images as key and
        /// PNG in Base64, key, PNG ... (keys as FileImageTuples gives them, "A:index:key").
        /// </summary>
        public List<List<string>> AnimationsToFile()
        {
            List<List<string>> animations = new List<List<string>>();
            foreach (AnimationObj animation in Animations)
            {
                List<string> entry = new List<string> { animation.SettingsString() };
                foreach (Tuple<string, BitmapSource> image in animation.FileImageTuples())
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image.Item2));
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        encoder.Save(ms);
                        entry.Add(image.Item1);
                        entry.Add(Convert.ToBase64String(ms.ToArray()));
                    }
                }
                animations.Add(entry);
            }
            return animations;
        }

        /// <summary>Rebuilds the animations that AnimationsToFile wrote, once the planograms are loaded.</summary>
        public void AnimationsFromFile(List<List<string>> animations)
        {
            foreach (List<string> entry in animations ?? new List<List<string>>())
            {
                if (entry.Count == 0) continue;
                AnimationObj animation = new AnimationObj(this);
                Animations.Add(animation);
                string prefix = "A:" + (Animations.Count - 1).ToString() + ":";
                List<Tuple<string, BitmapSource>> images = new List<Tuple<string, BitmapSource>>();
                for (int i = 1; i + 1 < entry.Count; i += 2)
                {
                    BitmapImage bmi = new BitmapImage();
                    bmi.BeginInit();
                    bmi.CacheOption = BitmapCacheOption.OnLoad;
                    bmi.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(entry[i + 1]));
                    bmi.EndInit();
                    bmi.Freeze();
                    string key = entry[i].StartsWith(prefix) ? entry[i].Substring(prefix.Length) : entry[i];
                    images.Add(new Tuple<string, BitmapSource>(key, bmi));
                }
                // The settings and images are applied the way an edit of the animation is.
                new DoingObj(this)
                {
                    doingAction = "Edit Animation",
                    targetObject = animation,
                    referenceObject1 = animation.SettingsString(),
                    referenceObject2 = entry[0],
                    referenceObject3 = new List<Tuple<string, BitmapSource>>(),
                    referenceObject4 = images
                }.EditAnimation(false);
            }
        }

        private static List<Tuple<string, BitmapSource>> AnimationImages(AnimationObj animation)
        {
            List<Tuple<string, BitmapSource>> images = animation.ImageTuples();
            images.AddRange(animation.FacadesImages(string.Empty));
            images.AddRange(animation.BlocksImages(string.Empty));
            return images;
        }
    }
}
