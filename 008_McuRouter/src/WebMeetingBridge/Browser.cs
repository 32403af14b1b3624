// ReSharper disable InconsistentNaming

namespace WebMeetingBridge
{
    /// <summary>
    /// Classifies one user agent by substring tests on its lowercased text. BrowserParser calls
    /// CheckPlatform, CheckBrowsers and CheckVersion in that order; every property starts as
    /// "unknown", 0 or false and keeps that value when no test matches.
    /// </summary>
    public class Browser(string userAgent)
    {
        public string Name { get; private set; } = "unknown";

        public string Version { get; private set; } = "unknown";

        public string Platform { get; private set; } = "unknown";

        /// <summary>
        /// True when either field kept its default; agents matched by CheckBrowserWordPress get
        /// Platform "unspecified" and so can count as known.
        /// </summary>
        public bool IsUnknown => Name == "unknown" || Platform == "unknown";

        public bool IsMobile { get; private set; }

        public bool IsTablet { get; private set; }

        public bool IsRobot { get; private set; }

        public int Version_Major { get; private set; }

        public int Version_Minor { get; private set; }

        public int Version_Release { get; private set; }

        public int Version_Build { get; private set; }

        /// <summary>
        /// All checks read this field; for a null user agent it is null and the first Contains
        /// throws, which Parse catches, leaving the defaults in place.
        /// </summary>
        private readonly string UserAgentLow = userAgent?.ToLowerInvariant();
        /// <summary>
        /// Joins Name, Version and Platform with hyphens; BrowserParser logs this on a cache hit.
        /// </summary>
        public override string ToString()
        {
            return Name + "-" + Version + "-" + Platform;
        }

        /// <summary>
        /// Set by BrowserParser on a cache hit; the cached instance is shared, so it stays true for
        /// every later caller with the same user agent.
        /// </summary>
        public bool Cached { get; internal set; } = false;


        /// <summary>
        /// The first matching token wins, so order matters: "ipad" and "iphone" are tested before
        /// "mac", and "android" before "linux", because agents of those devices usually carry the
        /// later token too. "win" is a last fallback for agents without "windows".
        /// </summary>
        internal void CheckPlatform()
        {
            Platform = "unknown";

            if (UserAgentLow.Contains("windows"))
            {
                Platform = "Windows";
                return;
            }

            if (UserAgentLow.Contains("ipad"))
            {
                Platform = "iPad";
                return;
            }

            if (UserAgentLow.Contains("iphone"))
            {
                Platform = "iPhone";
                IsMobile = true;
                return;
            }

            if (UserAgentLow.Contains("mac"))
            {
                Platform = "Apple";
                return;
            }

            if (UserAgentLow.Contains("android"))
            {
                Platform = "Android";
                IsMobile = true;
                return;
            }

            if (UserAgentLow.Contains("linux"))
            {
                Platform = "Linux";
                return;
            }

            if (UserAgentLow.Contains("cros"))
            {
                Platform = "ChromeOS";
                return;
            }

            if (UserAgentLow.Contains("freebsd"))
            {
                Platform = "FreeBSD";
                return;
            }

            if (UserAgentLow.Contains("openbsd"))
            {
                Platform = "OpenBSD";
                return;
            }

            if (UserAgentLow.Contains("netbsd"))
            {
                Platform = "NetBSD";
                return;
            }

            if (UserAgentLow.Contains("opensolaris"))
            {
                Platform = "OpenSolaris";
                return;
            }

            if (UserAgentLow.Contains("sunos"))
            {
                Platform = "SunOS";
                return;
            }

            if (UserAgentLow.Contains("win"))
            {
                Platform = "Windows";
            }
        }

        /// <summary>
        /// Reads the text after the first '/' that follows n, up to the next space, trimming ';'
        /// and ':'. Example: with n "chrome" and text "chrome/1.2.3 safari/4.5" the split gives
        /// "1.2.3 safari", so Version becomes "1.2.3". If n is absent, "version/" is searched
        /// instead; if neither is found Version is left unchanged and false is returned.
        /// </summary>
        internal bool GetVersion(string n)
        {
            var i = UserAgentLow.IndexOf(n, StringComparison.Ordinal);

            if (i < 0)
            {
                i = UserAgentLow.IndexOf("version/", StringComparison.Ordinal);
            }

            if (i >= 0)
            {
                var s = UserAgentLow.Substring(i);
                // The '/' need not directly follow the match: for a token without one, the text
                // after the next '/' further along is taken.
                var m = s.Split('/');

                if (m.Length > 1)
                {
                    var n2 = m[1].Split(' ');
                    if (n2.Length > 0)
                    {
                        Version = n2[0].Trim().Trim(';').Trim(':');

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Short-circuits on the first check that returns true, so order decides the result. Edge
        /// and Opera agents also contain "chrome", so those checks must stay ahead of
        /// CheckBrowserChrome, and the bot checks come before the "safari" and "mozilla" tests. The
        /// "mozilla" check last acts as a catch-all, since most agents carry that token.
        /// BrowserParser ignores the return value.
        /// </summary>
        internal bool CheckBrowsers()
        {
            return CheckBrowserEdge() ||
                   CheckBrowserInternetExplorer() ||
                   CheckBrowserOpera() ||
                   CheckBrowserFirefox() || 
                   CheckBrowserChrome() ||
                   CheckBrowser3CXWMIntegration() ||
                   CheckBrowser3CXWMRemoteControl() ||
                   CheckBrowserWordPress() ||
                   CheckBrowser3CXWMAutoClient() ||
                   CheckBrowser3CXWebmeeting() ||
                   CheckBrowserAndroid() ||
                   CheckBrowseriPad() ||
                   CheckBrowseriPhone() ||
                   CheckBrowserAppleBot() ||
                   CheckBrowserGoogleBot() ||
                   CheckBrowserMSNBot() ||
                   CheckBrowserBingBot() ||
                   CheckBrowserSlurp() ||
                   CheckFacebookExternalHit() ||
                   CheckBrowserSafari() ||
                   CheckBrowserPostman() ||
                   CheckBrowserJMeter() ||
                   CheckBrowserFirebird() ||
                   CheckBrowserW3CValidator() ||
                   CheckBrowserMozilla();
        }

        /// <summary>
        /// On a match, reads a version starting at match and then overwrites Name, IsRobot and
        /// IsMobile, so flags set earlier, such as IsMobile from CheckPlatform, are replaced unless
        /// the caller sets them again afterwards. Version changes only if GetVersion finds one.
        /// </summary>
        private bool BasicCheck(string match, string ua, bool isRobot = false, bool isMobile = false)
        {
            if (UserAgentLow.Contains(match))
            {
                GetVersion(match);

                Name = ua;
                IsRobot = isRobot;
                IsMobile = isMobile;

                return true;
            }

            return false;
        }

        private bool CheckBrowserWordPress()
        {
            if (BasicCheck("wordpress/", "WordPress"))
            {
                // Overrides the platform found earlier, since CheckPlatform runs before the
                // browser checks.
                Platform = "unspecified";
                return true;
            }
            return false;
        }

        private bool CheckBrowserPostman()
        {
            return BasicCheck("postmanruntime/", "Postman");
        }
        
        private bool CheckBrowserJMeter()
        {
            // Any agent carrying the "apache-httpclient/" token gets this label.
            return BasicCheck("apache-httpclient/", "JMeter");
        }

        private bool CheckBrowser3CXWMAutoClient()
        {
            if (BasicCheck("boost.beast/", "BRIVOLIA WMAutoClient"))
                return true;
            
            if (BasicCheck("wmmediaserver/", "BRIVOLIA WMAutoClient"))
                return true;

            return false;
        }

        private bool CheckBrowserAppleBot()
        {
            return BasicCheck("applebot", "AppleBot", true);
        }

        private bool CheckBrowserGoogleBot()
        {
            return BasicCheck("googlebot", "GoogleBot", true);
        }

        private bool CheckBrowserMSNBot()
        {
            return BasicCheck("msnbot", "MSN Bot", true);
        }

        private bool CheckBrowserBingBot()
        {
            return BasicCheck("bingbot", "Bing Bot", true);
        }

        private bool CheckBrowserW3CValidator()
        {
            if (BasicCheck("w3c-checklink", "W3C Validator"))
            {
                return true;
            }

            if (BasicCheck("w3c_validator", "W3C Validator"))
            {
                return true;
            }

            if (BasicCheck("w3c-mobileok", "W3C Validator", false, true))
            {
                return true;
            }

            return false;
        }

        private bool CheckBrowserSlurp()
        {
            return BasicCheck("slurp", "Yahoo! Slurp", true);
        }

        private bool CheckBrowserInternetExplorer()
        {
            // The exact "trident/7.0; rv:11.0" form is tested before plain "trident" so it gets a
            // fixed "11.0" instead of the "7.0" that GetVersion would read from the trident token.
            if (BasicCheck("trident/7.0; rv:11.0", "Internet Explorer"))
            {
                Version = "11.0";
                return true;
            }

            if (BasicCheck("microsoft internet explorer", "Internet Explorer"))
            {
                // The version read by BasicCheck is replaced with a fixed "1.0" for this form and
                // for "msie".
                Version = "1.0";
                return true;
            }

            if (BasicCheck("msie", "Internet Explorer"))
            {
                Version = "1.0";
                return true;
            }

            if (BasicCheck("trident", "Internet Explorer"))
            {
                return true;
            }

            return false;
        }

        private bool CheckBrowserOpera()
        {
            // "opera mini" and "opera mobi" must come before plain "opera", which would also match
            // them; for "opera" and "opr", IsMobile is set afterwards from the "mobile" token
            // because BasicCheck cleared it.
            if (BasicCheck("opera mini", "Opera Mini", false, true))
            {
                return true;
            }

            if (BasicCheck("opera mobi", "Opera", false, true))
            {
                return true;
            }

            if (BasicCheck("opera", "Opera"))
            {
                IsMobile = UserAgentLow.Contains("mobile");

                return true;
            }

            if (BasicCheck("opr", "Opera"))
            {
                IsMobile = UserAgentLow.Contains("mobile");

                return true;
            }

            return false;
        }

        private bool CheckBrowserChrome()
        {
            // "android" anywhere in the agent marks it mobile, with no tablet distinction in this
            // branch.
            if (BasicCheck("chrome", "Chrome", false, UserAgentLow.Contains("android")))
            {
                return true;
            }

            // A "crios" agent without "mobile" is marked as a tablet instead.
            if (BasicCheck("crios", "Chrome", false, UserAgentLow.Contains("mobile")))
            {
                if (!IsMobile)
                {
                    IsTablet = true;
                }

                return true;
            }

            return false;
        }

        private bool CheckBrowserEdge()
        {
            if (BasicCheck("edge/", "Edge Legacy"))
            {
                return true;
            }

            if (BasicCheck("edg/", "Edge"))
            {
                return true;
            }

            // The "edgios/" and "edga/" forms are marked mobile.
            if (BasicCheck("edgios/", "Edge", false, true))
            {
                return true;
            }
                  
            return BasicCheck("edga/", "Edge", false, true);
        }

        private bool CheckBrowserFirebird()
        {
            return BasicCheck("firebird", "Firebird");
        }

        private bool CheckBrowserFirefox()
        {
            // Skipped whenever "safari" appears; mobile needs both "android" and "mobile".
            if (!UserAgentLow.Contains("safari") && BasicCheck("firefox", "Firefox"))
            {
                IsMobile = UserAgentLow.Contains("android") && UserAgentLow.Contains("mobile");
                return true;
            }

            return false;
        }

        private bool CheckBrowserMozilla()
        {
            return BasicCheck("mozilla", "Mozilla");
        }

        private bool CheckBrowserSafari()
        {
            if (BasicCheck("safari", "Safari"))
            {
                // The first version comes from "safari/", then GetVersion("version") replaces it:
                // for "version/5.1 mobile/x safari/600.2" the result is "5.1" instead of "600.2".
                // With no "version" token the fallback search fails too, so the "safari/" number
                // stays.
                GetVersion("version");
                return true;
            }

            return false;
        }

        private bool CheckFacebookExternalHit()
        {
            return BasicCheck("facebookexternalhit", "FaceBook", true);
        }

        private bool CheckBrowser3CXWebmeeting()
        {
            if (BasicCheck("webmeeting", "BRIVOLIA WebMeeting"))
            {
                // Always marked mobile, whatever the platform.
                IsMobile = true;
                return true;
            }

            return false;
        }

        private bool CheckBrowser3CXWMIntegration()
        {
            return BasicCheck("wmintegration", "BRIVOLIA WMIntegration");
        }

        private bool CheckBrowser3CXWMRemoteControl()
        {
            return BasicCheck("wmremotecontrol", "BRIVOLIA WMRemoteControl");
        }

        private bool CheckBrowseriPhone()
        {
            if (!UserAgentLow.Contains("safari") && BasicCheck("iphone", "iPhone"))
            {
                IsMobile = true;
                return true;
            }

            return false;
        }

        private bool CheckBrowseriPad()
        {
            // Both branches mark a tablet only when "ipad" is present; the "safari" branch rereads
            // the version from the "version" token as CheckBrowserSafari does.
            if (UserAgentLow.Contains("ipad") && BasicCheck("safari", "Safari"))
            {
                IsTablet = true;
                GetVersion("version");
                return true;
            }

            if (UserAgentLow.Contains("ipad") && BasicCheck("chrome", "Chrome"))
            {
                IsTablet = true;
                return true;
            }

            return false;
        }

        private bool CheckBrowserAndroid()
        {
            if (UserAgentLow.Contains("android") && BasicCheck("chrome", "Chrome"))
            {
                // Tablet is the complement of mobile here: an "android" agent without "mobile"
                // counts as a tablet.
                IsMobile = UserAgentLow.Contains("mobile");
                IsTablet = !IsMobile;
                return true;
            }

            return false;
        }

        internal void CheckVersion()
        {
            var s = Version.Split('.');

            if (s.Length >= 1)
            {
                try
                {
                    Version_Major = Convert.ToInt32(s[0]);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (s.Length >= 2)
            {
                try
                {
                    Version_Minor = Convert.ToInt32(s[1]);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (s.Length >= 3)
            {
                try
                {
                    Version_Release = Convert.ToInt32(s[2]);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (s.Length < 4)
            {
                return;
            }

            try
            {
                Version_Build = Convert.ToInt32(s[3]);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
