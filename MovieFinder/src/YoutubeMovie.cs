/*
 * Data holder for one video: numeric id, video id, a format map string, title, description, token
 * and an MP4 flag. Each property reads or writes its backing field with no checks, so values stay
 * at their defaults (0, null, false) until set.
 */
namespace MovieFinder
{
	public class YoutubeMovie
	{
		private int id;

		private string videoId;

		private string fmtUrlMap;

		private string title;

		private string description;

		private string token;

		private bool mp4Present;
		public int Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		public string VideoId
		{
			get
			{
				return this.videoId;
			}
			set
			{
				this.videoId = value;
			}
		}

		public string FmtUrlMap
		{
			get
			{
				return this.fmtUrlMap;
			}
			set
			{
				this.fmtUrlMap = value;
			}
		}

		public string Title
		{
			get
			{
				return this.title;
			}
			set
			{
				this.title = value;
			}
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public string Token
		{
			get
			{
				return this.token;
			}
			set
			{
				this.token = value;
			}
		}

		public bool Mp4Present
		{
			get
			{
				return this.mp4Present;
			}
			set
			{
				this.mp4Present = value;
			}
		}
	}
}
