/*
 * Bindable state for one displayed subtitle track: the source item, its parsed cues, the cue
 * currently shown, a delay and styling defaults. Setting Item re-derives IsTranslated. Setting
 * Content raises ContentChanged, so subscribers can react to a new cue list.
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Ink;

namespace DalroTia.Resources.Models
{
	public class SubtitlePropertyModel : BindableBase
	{
		private SubtitleItemModel _item;
		public SubtitleItemModel Item
		{
			get { return _item; }
			set
			{
				// Sync runs only when a different item is assigned. If the org_subtitle of the
				// same item changes later, SyncIsTranslatedFromItem must be called directly.
				if (SetProperty(ref _item, value))
				{
					SyncIsTranslatedFromItem();
				}
			}
		}
		public string ContentText { get; set; }

		private List<SrtModel> _content;
		public List<SrtModel> Content
		{
			get { return _content; }
			set
			{
				SetProperty(ref _content, value);
				// Fires on every assignment, even when the same list is set again and SetProperty
				// reports no change; handlers receive the new list, which may be null.
				ContentChanged?.Invoke(_content); // 自动触发事件
			}
		}
		private SrtModel _text;
		/// <summary>
		/// 当前显示的文本
		/// </summary>
		public SrtModel Text
		{
			get { return _text; }
			set { SetProperty(ref _text, value); }
		}
		private TimeSpan _delay = TimeSpan.FromSeconds(0);
		/// <summary>
		/// 延迟
		/// </summary>
		[JsonIgnore]
		public TimeSpan Delay
		{
			get { return _delay; }
			set { SetProperty(ref _delay, value); }
		}
		private bool _isTranslated = false;
		/// <summary>
		/// 是否为翻译字幕
		/// </summary>
		[JsonIgnore]
		public bool IsTranslated
		{
			get => _isTranslated;
			set { SetProperty(ref _isTranslated, value); }
		}
		public void SyncIsTranslatedFromItem()
		{
			// A null Item yields false, because the nullable result does not equal true.
			IsTranslated = Item?.IsFromTranslation == true;
		}

		private double _fontSize = 35;
		public double FontSize
		{
			get { return _fontSize; }
			set { SetProperty(ref _fontSize, value); }
		}

		/// <summary>
		/// ARGB hex with the alpha pair first gives opaque white text, while the background below
		/// uses alpha 00 and is fully transparent.
		/// </summary>
		private string _foreground = "#FFFFFFFF";
		public string Foreground
		{
			get { return _foreground; }
			set { SetProperty(ref _foreground, value); }
		}

		private string _background = "#00FFFFFF";
		public string Background
		{
			get { return _background; }
			set { SetProperty(ref _background, value); }
		}

		private string _fontFamily = "Microsoft YaHei UI";
		public string FontFamily
		{
			get { return _fontFamily; }
			set { SetProperty(ref _fontFamily, value); }
		}

		private double _position;
		public double Position
		{
			get { return _position; }
			set { SetProperty(ref _position, value); }
		}

		/// <summary>
		/// Handler signature for ContentChanged, whose subscribers get the cue list that was just
		/// assigned.
		/// </summary>
		public delegate void ContentChangedHandler(List<SrtModel> content);
		public event ContentChangedHandler ContentChanged;
	}
}
