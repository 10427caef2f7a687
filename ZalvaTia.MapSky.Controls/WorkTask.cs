/*
 * Observable progress item for an export task: each property setter raises a change notification,
 * so bound views follow the title, icons, state text and progress as they change. Progress is
 * reported through ReportProgress, which sets Value and then MaxValue. Cancellation goes through
 * whatever CancellationTokenSource the caller has assigned.
 */
using Lorvatra;
using System.Windows.Media.Imaging;
using System.Threading;
using Microsoft.Win32;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 导出工作任务项
    /// </summary>
    public class WorkTask : BaseItem
    {
        private string _title;
        private BitmapImage _titleIco;
        private string _state;
        private BitmapImage _stateIco;
        private double _value;
        /// <summary>
        /// Defaults to 100, so percentages can be reported without setting a maximum.
        /// </summary>
        double _maxValue = 100;
        /// <summary>
        /// Stays null until assigned; CancelTask signals whichever source is assigned at that
        /// moment.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        /// <summary>
        /// 标题图标
        /// </summary>
        public BitmapImage TitleIco
        {
            get { return _titleIco; }
            set { _titleIco = value; OnPropertyChanged(nameof(TitleIco)); }
        }

        /// <summary>
        /// 任务状态
        /// </summary>
        public string State
        {
            get { return _state; }
            set { _state = value; OnPropertyChanged(nameof(State));}
        }

        /// <summary>
        /// 状态图标
        /// </summary>
        public BitmapImage StateIco
        {
            get { return _stateIco; }
            set { _stateIco = value; OnPropertyChanged(nameof(StateIco)); }
        }

        /// <summary>
        /// 进度条值
        /// </summary>
        public double Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }

        /// <summary>
        /// 进度条最大值
        /// </summary>
        public double MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; OnPropertyChanged(nameof(MaxValue)); }
        }

        /// <summary>
        /// 任务取消进程
        /// </summary>
        public CancellationTokenSource CancellationTokenSource
        {
            get { return _cancellationTokenSource; }
            set { _cancellationTokenSource = value; OnPropertyChanged(nameof(CancellationTokenSource)); }
        }

        public void ReportProgress(string description ,int value, int maxValue) 
        {
            // Delegates to the two-argument overload, passing only value and maxValue.
            ReportProgress( value, maxValue);
        }

        public void ReportProgress(int value ,int maxValue) 
        {
            // Value divided by MaxValue gives the fraction done; for example, 30 of 120 is 25%.
            Value = value;
            MaxValue = maxValue;                       
        }

        public void CancelTask()
        {
            // Does nothing when no source has been assigned; otherwise it signals cancellation to
            // that source's tokens.
            CancellationTokenSource?.Cancel();
        }
    }
}
