using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace FenroRio
{
    public sealed class LauncherSlide
    {
        public string Id { get; set; }
        public string Kicker { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string ActionLabel { get; set; }
        public string Detail { get; set; }
        public bool MirrorImage { get; set; }
    }

    /// <summary>
    /// The bundled slides in content/slides.json. A refused file makes Program fall back to its
    /// built-in slide.
    /// </summary>
    public static class CarouselContent
    {
        public static LauncherSlide[] Load(string path)
        {
            return Validate(new JavaScriptSerializer().Deserialize<LauncherSlide[]>(File.ReadAllText(path, Encoding.UTF8)));
        }

        internal static LauncherSlide[] Validate(LauncherSlide[] slides)
        {
            if (slides == null || slides.Length == 0) throw new InvalidDataException("No launcher slides");
            foreach (LauncherSlide slide in slides)
                if (slide == null || new[] { slide.Id, slide.Title, slide.Image, slide.ActionLabel, slide.Detail }.Any(string.IsNullOrEmpty) || !PlainFileName(slide.Image))
                    throw new InvalidDataException("Invalid launcher slide: " + (slide == null ? "(empty)" : slide.Id));
            return slides;
        }

        internal static bool PlainFileName(string name) { return UpdateEngine.SafeGamePath(name) && name.IndexOf('/') < 0; }

        /// <summary>
        /// Brings any index into 0..count-1, so -1 gives the last slide and count the first.
        /// </summary>
        public static int Wrap(int index, int count) { return (index % count + count) % count; }
    }
}
