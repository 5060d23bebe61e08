/*
 * An exception with no message or members beyond those of Exception.
 */
using System;

namespace MovieFinder
{
    public class SiteIsNotSupportedException : Exception
    {
        public SiteIsNotSupportedException()
		{

		}
    }
}
