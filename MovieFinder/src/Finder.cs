/*
 * Declares FinderEventHandler, a delegate for finder events with plain EventArgs.
 */
using System;
using System.Web;
using MovieFinder.ExtendedSolutions;

namespace MovieFinder
{
  public delegate void FinderEventHandler(object sender, EventArgs e);
}
