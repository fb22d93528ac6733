// Stand-in for Yahoo's regional news sites and for the maker's server (the manual and the crash reports): a small
// HTTP server that the app reaches through the proxy setting, so that each absolute URL arrives with its host and
// path. Every region gets the same content, built from news.json beside it, in the HTML that the pages' parsers read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NewsSite
{
    public class Article
    {
        public string Id, Title, Provider, Abstract, Picture;
        public string[] Paragraphs;
        // In a pattern: how many articles it makes, numbering {0} from 1
        public int Count;
    }

    public class Category
    {
        public string Name, Path;
        public List<Article> Articles = new List<Article>();
        public Article Pattern;
        public Category[] Subsections = new Category[0];
    }

    public class News
    {
        public string[] Manual;
        public int PerPage;
        public Category[] Sections;
    }

    public class Site : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly TextWriter log;
        readonly News news;
        readonly Dictionary<string, Category> categories = new Dictionary<string, Category>();
        readonly Dictionary<string, Article> articles = new Dictionary<string, Article>();

        public Site(int port, TextWriter log)
        {
            this.log = log;
            JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
            news = JsonSerializer.Deserialize<News>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")), options);
            foreach (Category section in news.Sections)
            {
                Add(section);
                foreach (Category subsection in section.Subsections)
                {
                    Add(subsection);
                }
            }
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Add(Category category)
        {
            for (int n = 1; category.Pattern != null && n <= category.Pattern.Count; n++)
            {
                Article p = category.Pattern;
                category.Articles.Add(new Article
                {
                    Id = string.Format(p.Id, n),
                    Title = string.Format(p.Title, n),
                    Provider = p.Provider,
                    Abstract = string.Format(p.Abstract, n),
                    Picture = p.Picture,
                    Paragraphs = Array.ConvertAll(p.Paragraphs, paragraph => string.Format(paragraph, n))
                });
            }
            categories.Add(category.Path, category);
            foreach (Article article in category.Articles)
            {
                articles.Add(article.Id, article);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Closed
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    log.WriteLine("error: " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        void Answer(HttpListenerContext context)
        {
            // Through a proxy the request names the whole URL; asked directly, its path
            Uri url = new Uri(new Uri("http://" + context.Request.UserHostName), context.Request.RawUrl);
            string site = "http://" + url.Host;
            string[] segments = url.AbsolutePath.Trim('/').Split('/');
            string last = segments[segments.Length - 1];
            Category category;
            Article article;
            int page;

            if (url.AbsolutePath == "/WorldNews/Manual.txt")
            {
                Send(context, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(string.Join("\n", news.Manual)));
            }
            else if (url.AbsolutePath == "/WorldNews/CrashMessage.php" && url.Query.StartsWith("?message="))
            {
                log.WriteLine("crash report from " + url.Host + ":\n" + WebUtility.UrlDecode(url.Query.Substring(9)));
                Send(context, "text/plain", new byte[0]);
            }
            else if (segments.Length == 2 && segments[0] == "pictures" && (last == "wide.png" || last == "tall.png"))
            {
                Send(context, "image/png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, last)));
            }
            else if (segments.Length == 1 && last != "" && url.AbsolutePath.EndsWith("/"))
            {
                // A region's archive page, whatever its word: the categories, then the latest headlines
                StringBuilder html = Start(site + "/" + last + "/");
                html.Append("<span class=\"nav\"><select><option value=\"\">Categories</option>\n");
                foreach (Category section in news.Sections)
                {
                    html.Append("<option value=\"" + section.Path + "\">" + WebUtility.HtmlEncode(section.Name) + "</option>\n");
                    foreach (Category subsection in section.Subsections)
                    {
                        html.Append("<option value=\"" + subsection.Path + "\">&nbsp;&nbsp;&nbsp;" + WebUtility.HtmlEncode(subsection.Name) + "</option>\n");
                    }
                }
                html.Append("</select></span>\n");
                Headlines(html, site, news.Sections[0].Articles, 0);
                SendPage(context, html);
            }
            else if (segments.Length == 1 && last.EndsWith(".html") && articles.TryGetValue(last.Substring(0, last.Length - 5), out article))
            {
                StringBuilder html = Start(site + "/" + last);
                html.Append("<h1>" + WebUtility.HtmlEncode(article.Title) + "</h1><span class=\"provider org\">" + WebUtility.HtmlEncode(article.Provider) + "</span>");
                html.Append("<div class=\"yom-mod yom-art-content \">");
                foreach (string paragraph in article.Paragraphs)
                {
                    html.Append("<p>" + WebUtility.HtmlEncode(paragraph) + "</p>");
                }
                html.Append("</div>");
                SendPage(context, html);
            }
            else if (segments.Length >= 3 && last.EndsWith(".html") && int.TryParse(last.Substring(0, last.Length - 5), out page) && page > 0
                && categories.TryGetValue(string.Join("/", segments, 0, segments.Length - 2), out category))
            {
                // Page n of a category's archive; past its last page, the region's archive page
                string word = segments[segments.Length - 2];
                if ((page - 1) * news.PerPage >= category.Articles.Count)
                {
                    context.Response.Redirect(site + "/" + word + "/");
                    return;
                }
                StringBuilder html = Start(site + url.AbsolutePath);
                Headlines(html, site, category.Articles, (page - 1) * news.PerPage);
                SendPage(context, html);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        static StringBuilder Start(string canonical)
        {
            return new StringBuilder("<html><head><link rel=\"canonical\" href=\"" + canonical + "\" /></head><body>\n");
        }

        // A page of headlines: link and title, provider and abstract, the picture before them when there is one
        void Headlines(StringBuilder html, string site, List<Article> list, int first)
        {
            html.Append("<ul>\n");
            for (int i = first; i < list.Count && i < first + news.PerPage; i++)
            {
                Article article = list[i];
                html.Append("<li>");
                if (article.Picture != null)
                {
                    html.Append("<div class=\"pic\" style=\"background-image:url('" + site + "/pictures/" + article.Picture + ".png');\"></div>");
                }
                html.Append("<h4><a href=\"" + article.Id + ".html\">" + WebUtility.HtmlEncode(article.Title) + "</a></h4>");
                html.Append("<cite>" + WebUtility.HtmlEncode(article.Provider) + "</cite><p>" + WebUtility.HtmlEncode(article.Abstract) + "</p></li>\n");
            }
            html.Append("</ul>\n");
        }

        static void SendPage(HttpListenerContext context, StringBuilder html)
        {
            html.Append("</body></html>\n");
            Send(context, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.ToString()));
        }

        static void Send(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
