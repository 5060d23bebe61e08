namespace MovieFinder.ExternalFinderService {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4918")]
    public delegate void GetServerMovieCompletedEventHandler(object sender, GetServerMovieCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4918")]
    public delegate void GetServerYoutubeMovieCompletedEventHandler(object sender, GetServerYoutubeMovieCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.4918")]
    public delegate void GetServerMovieHQCompletedEventHandler(object sender, GetServerMovieHQCompletedEventArgs e);

    public class GetServerMovieCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        internal GetServerMovieCompletedEventArgs(System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
        }
    }

    public class GetServerYoutubeMovieCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        internal GetServerYoutubeMovieCompletedEventArgs(System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
        }
    }

    public class GetServerMovieHQCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        internal GetServerMovieHQCompletedEventArgs(System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
        }
    }
}
