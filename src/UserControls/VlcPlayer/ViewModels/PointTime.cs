/*
 * Groups a Point with two DateTime values, previous and current.
 */
using System;
using System.Windows;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

public class PointTime
{
    public Point Point { get; set; }

    public DateTime PreTime { get; set; }

    public DateTime CurTime { get; set; }
}
