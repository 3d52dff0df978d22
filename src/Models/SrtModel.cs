/*
 * One timed subtitle cue: start and end times, order, text and display styling. Sub and IsSelected
 * notify bound views on change, but the timing and style properties do not, and TextDecorations
 * starts null.
 */
using Prism.Mvvm;
using System;
using System.Resources;
using System.Security.Cryptography;
using System.Windows;

namespace DalroTia.Resources.Models
{
	public class SrtModel : BindableBase
	{
		public TimeSpan BeginTime { get; set; }
		public TimeSpan EndTime { get; set; }
		public int Order { get; set; }
		private string _sub = string.Empty;
		public string Sub
		{
			get { return _sub; }
			set { SetProperty(ref _sub, value); }
		}
		public System.Windows.FontStyle FontStyle { get; set; } = System.Windows.FontStyles.Normal;
		public System.Windows.FontWeight FontWeight { get; set; } = System.Windows.FontWeights.Normal;
		public System.Windows.TextDecorationCollection TextDecorations { get; set; }

		private bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}
	}
}
