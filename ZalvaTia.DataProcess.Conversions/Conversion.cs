/*
 * Abstract conversion base that keeps a config and a file type and raises a property-change
 * notification whenever either is set. It declares an overridable ConvertToSoly hook that takes a
 * level range plus optional progress, cancellation and layer arguments.
 */
using Lorvatra;
using ZalvaTia.DataProcess.Configs;
using System.Threading;

namespace ZalvaTia.DataProcess.Conversions
{
    public abstract class Conversion : BaseCopy, IConversion
    {
        private IConfig _config;
        private FileType _fileType;

        public IConfig Config
        {
            get { return _config; }
            set
            {
                _config = value;
                // The notification carries the literal name "Config", so renaming the property
                // without changing this string would put them out of step.
                OnPropertyChanged("Config");
            }
        }

        public FileType FileType
        {
            get { return _fileType; }
            set
            {
                _fileType = value;
                OnPropertyChanged("FileType");
            }
        }

        /// <summary>
        /// The base body is empty and ignores every argument, so a call does nothing unless a
        /// subclass overrides it.
        /// </summary>
        public virtual void ConvertToSoly(string solyPath, int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null, ILayerConversion conversion = null)
        {
        }

        /// <summary>
        /// Holds one level and a column and row span for a unit of work; nothing here checks that
        /// each start precedes its end.
        /// </summary>
        protected class TaskArgs
        {
            public int Level { get; set; }

            /// <summary>
            /// 瓦片起始列号
            /// </summary>
            public int ColStart { get; set; }

            /// <summary>
            /// 瓦片起始行号
            /// </summary>
            public int RowStart { get; set; }

            /// <summary>
            /// 瓦片结束列号
            /// </summary>
            public int ColEnd { get; set; }

            /// <summary>
            /// 瓦片结束行号
            /// </summary>
            public int RowEnd { get; set; }
        }
    }
}
