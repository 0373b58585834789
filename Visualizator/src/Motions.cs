/*
 * Scripted animations of numeric properties on cameras and models. Each Motion names a target
 * object and property, begin and end values as text, a duration and a delay, and it reads from or
 * prints to a comma-separated line. Motions loads such lines from every .txt file in a directory
 * and keeps total_time as the latest end over all motions. Apply sets each matching property, by
 * reflection, to its interpolated value at time t. A time at or below -100000 means restore: each
 * motion then writes back the original value it saved before its first change.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Visualizator
{
    [Serializable]
    public class Motion : ObjectWithMetaData
    {
        /// <summary>
        /// A value at or below -100000 means no original has been saved yet. Save fills it once.
        /// </summary>
        public double dOriginalValue = -100001;
        /// <summary>
        /// Tolerance at both ends of a motion's window, used for activation in Apply and for
        /// clamping in GimmeValue.
        /// </summary>
        public const double eps = 0.3;

        public string targetObjectName;
        public string targetProperty;
        public string beginValue;
        public string endValue;
        public double duration;
        public double delay;
        
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",
                                 targetObjectName, targetProperty, beginValue, endValue, duration, delay);
        }

        public static Motion Parse(string s)
        {
            Motion motion = new Motion();
            // The line "cam1,X,0,10,2,1" gives duration 2 and delay 1. Without fields five and
            // six, duration defaults to 5 and delay to 0. Fewer than four fields make the
            // split[...] reads throw.
            string[] split = s.Split(',');
            motion.targetObjectName = split[0];
            motion.targetProperty = split[1];
            motion.beginValue = split[2];
            motion.endValue = split[3];
            // Numbers are read as ToString writes them, with a dot, whatever the current culture.
            motion.duration = split.Length > 4 ? Double.Parse(split[4], CultureInfo.InvariantCulture) : 5;
            motion.delay = split.Length > 5 ? Double.Parse(split[5], CultureInfo.InvariantCulture) : 0;
            // The name is the normalised line with its defaults filled in, so "cam1,X,0,10" is
            // named "cam1,X,0,10,5,0".
            motion._name = motion.ToString();
            return motion;
        }

        public double GimmeValue(double time)
        {
            if (time <= -100000)
            {
                return dOriginalValue;
            }

            // With delay 2, duration 4 and eps 0.3, t=1.8 is treated as 2 and t=6.2 as 6, so the
            // ends land exactly on the begin and end values.
            if (time < delay && time > delay - eps)
            {
                time = delay;
            }
                
            if (time > delay + duration && time < delay + duration + eps)
            {
                time = delay + duration;
            }

            // Goes from begin at delay to end at delay + duration. Example: begin 1, end 4, delay 2,
            // duration 4, t 4 gives 1 + (4-1)*2/4 = 2.5. A zero duration divides by zero.
            double begin = Double.Parse(beginValue, CultureInfo.InvariantCulture);
            return (begin + ((Double.Parse(endValue, CultureInfo.InvariantCulture) - begin) * (time - delay)) / (duration));
        }

        public void Save(double origin)
        {
            // Only the first call stores a value, so later frames do not overwrite the original
            // from before the animation.
            if (dOriginalValue <= -100000) { dOriginalValue = origin; }
        }
    }

    public class Motions : ObservableCollection<Motion>
    {
        public double total_time = 0;
        public Storage storage;
        
        public Motions()
        {
            CollectionChanged += MotionsUpdated;
        }

        /// <summary>
        /// Recomputed from scratch on every change. Motions with (delay 1, duration 4) and (delay
        /// 0, duration 3) give total_time 5.
        /// </summary>
        private void MotionsUpdated(object o, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            total_time = 0;
            foreach (Motion motion in this)
            {
                total_time = Math.Max(total_time, motion.delay + motion.duration);
            }
        }

        public bool MotionsFromFile(string filepath)
        {
            if (!File.Exists(filepath)) return false;
            
            using (StreamReader reader = File.OpenText(filepath))
            {
                while (!reader.EndOfStream)
                {
                    // Anything after "#" is a comment, and blank lines are skipped.
                    string s = reader.ReadLine().Split('#')[0].Trim();
                    if (s.Length <= 0) { continue; }
                    var motion = Motion.Parse(s);
                    Add(motion);
                }
            }
            return true;
        }

        public void MotionsFromDir(string dir)
        {
            // Clearing raises a collection change, so total_time drops to 0 before the files add
            // to it.
            ClearItems();
            if (Directory.Exists(dir))
            {
                var d = new DirectoryInfo(dir);
                var Files = d.GetFiles("*.txt");
                foreach (FileInfo f in Files)
                {
                    MotionsFromFile(f.FullName);
                }
            }
            // Motions whose window includes time 0, that is, with a delay up to 0.3, are put at
            // their begin value.
            Apply(0);
        }

        private object getProperty(object containingObject, string propertyName)
        {
            // InvokeMember throws when the property is missing or the value type does not fit.
            return containingObject.GetType().InvokeMember(propertyName, BindingFlags.GetProperty,
                                                           null, containingObject, null);
        }

        private void setProperty(object containingObject, string propertyName, object newValue)
        {
            containingObject.GetType().InvokeMember(propertyName, BindingFlags.SetProperty,
                                                    null, containingObject, new[] { newValue });
        }

        public void Restore()
        {
            // Any time at or below -100000 selects the restore path in both Apply and GimmeValue.
            Apply(-100001);
        }
        
        /// <summary>
        /// Returns true, if there is something to animate
        /// </summary>
        public bool Apply(double t)
        {
            foreach (var motion in this)
            {
                // The active window is [delay - eps, delay + duration + eps]. Outside it, a
                // property keeps the last value it was given.
                if (t >= motion.delay - Motion.eps && t <= motion.delay + motion.duration + Motion.eps ||
                    t <= -100000)
                {
                    // Every camera and model whose name matches exactly, by ordinal comparison, is
                    // updated.
                    foreach (CameraWithMetaData camera in Storage.Instance.Cameras)
                    {
                        if (String.Compare(camera.Name, motion.targetObjectName, StringComparison.Ordinal) == 0)
                        {
                            // The original is saved from the target property before the first write,
                            // so Restore puts back the value from before the motion.
                            motion.Save(Convert.ToDouble(getProperty(camera, motion.targetProperty)));
                            setProperty(camera, motion.targetProperty, motion.GimmeValue(t));
                        }
                    }
                    foreach (Model3DWithMetaData model in Storage.Instance.Models)
                    {
                        if (String.Compare(model.Name, motion.targetObjectName, StringComparison.Ordinal) == 0)
                        {
                            motion.Save(Convert.ToDouble(getProperty(model, motion.targetProperty)));
                            setProperty(model, motion.targetProperty, motion.GimmeValue(t));
                        }
                    }
                }
            }
            // The result is true on every path.
            return true;
        }

        /// <summary>
        /// Returns true as soon as any motion names an existing camera or model. Properties and
        /// timing are not checked.
        /// </summary>
        public bool HasSomeToPlay()
        {
            foreach (var motion in this)
            {
                foreach (CameraWithMetaData camera in Storage.Instance.Cameras)
                {
                    if (String.Compare(camera.Name, motion.targetObjectName, StringComparison.Ordinal) == 0)
                    { return true; }
                }
                foreach (Model3DWithMetaData model in Storage.Instance.Models)
                {
                    if (String.Compare(model.Name, motion.targetObjectName, StringComparison.Ordinal) == 0)
                    { return true; }
                }
            }
            return false;
        }
    }
}
