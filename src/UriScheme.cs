/*
 * Registers the game as a per-user URL protocol handler and reads create/join instructions from
 * either a launched URI or plain -create/-join arguments. Awake copies the inspector values into
 * the statics that every static method reads, so it must run before registration and parsing. A
 * valid instruction is a region and a game name separated by one slash.
 */
using System;
using Microsoft.Win32;
using UnityEngine;

[Beebyte.Obfuscator.Skip]
public class UriScheme : MonoBehaviour {
    static public string scheme = "";
    static public string friendlyName = "";
    public string schemeInsp = "goblins";
    public string friendlyNameInsp = "Goblins web launch";

    void Awake() {
        scheme = schemeInsp;
        friendlyName = friendlyNameInsp;
    }

    void Start() {
        var exe = System.Environment.GetCommandLineArgs();

        // Keys under HKEY_CURRENT_USER\SOFTWARE\Classes register the scheme for the current user
        // only; the empty "URL Protocol" value marks it as a URL handler.
        using( var key = Registry.CurrentUser.CreateSubKey( @"SOFTWARE\Classes\" + scheme ) ) {
            string path = exe[0];
            Debug.Log( "Registering Url scheme: " + scheme + ":// for " + path);

            key.SetValue( "", "URL:" + friendlyName );
            key.SetValue( "URL Protocol", "" );
            if( key.OpenSubKey( "DefaultIcon" ) != null )
                key.DeleteSubKey( "DefaultIcon" );
            using( var defaultIcon = key.CreateSubKey( "DefaultIcon" ) ) {
                defaultIcon.SetValue( "", path + ",1" );
            }
            // Old icon and command keys are deleted and rewritten so they point at the current
            // executable.
            if( key.OpenSubKey( "shell\\open\\command" ) != null )
                key.DeleteSubKey( "shell\\open\\command" );
            if( Registry.CurrentUser.OpenSubKey( "shell\\open\\command" ) != null )
                Registry.CurrentUser.DeleteSubKey( "shell\\open\\command" );

            using( var commandKey = key.CreateSubKey( "shell\\open\\command" ) ) {
                // Windows substitutes the full URI for %1, so it arrives as the second
                // command-line argument.
                commandKey.SetValue( "", "\"" + path + "\" " + "\"%1\"" );
            }
        }
    }

    public struct StartParams {
        public bool valid;
        public bool create;
        public string region;
        public string gamename;
    }

    static public StartParams GetStartupParameters() {
        string create = "";
        string join = "";
        if( AppStartedFromUri() ) {
            string arg = GetUriArgument();
			arg = arg.Replace("%20", " ");
			var splitarg = arg.Split(' ');

            if( GetArgumentValue( "-create", splitarg ) != "" ) {
                int start = arg.LastIndexOf( "-create ", StringComparison.Ordinal ) + "-create ".Length;
                create = arg.Substring( start, arg.Length - start );
            } else if( GetArgumentValue( "-join", splitarg ) != "" ) {
                int start = arg.LastIndexOf( "-join ", StringComparison.Ordinal ) + "-join ".Length;
                join = arg.Substring( start, arg.Length - start );
            }
            Debug.Log("Startup params: arg " + arg + " " + create + " create "  + " join " + join);
        } else if( GetEnvArgumentValue( "-create" ) != "" ) {
            create = GetEnvArgumentValue( "-create" );
        } else if( GetEnvArgumentValue( "-join" ) != "" ) {
            join = GetEnvArgumentValue( "-join" );
        }

        bool isCreate = create != "";

        var splitAction = isCreate ? create.Split( '/' ) : join.Split( '/' );
        // Exactly one slash is required; anything else logs an error and returns a default
        // StartParams with valid false.
        if( splitAction.Length == 2 ) {
            var startParams = new StartParams {
                valid = true,
                create = isCreate,
                region = splitAction[0],
                gamename = splitAction[1]
            };
            Debug.Log((startParams.create ? "Creating " : "Joining ") + startParams.region + " " + startParams.gamename);
            return startParams;
        }
        Debug.LogError( "Invalid executable parameter: " + create + join + 
            " URI: " + GetUriArgument() );
        return new StartParams();
    }

    static public bool AppStartedFromUri() {
        var exe = System.Environment.GetCommandLineArgs();
        // True when the second argument contains the scheme followed by ://.
        return exe.Length > 1 && exe[1].Contains( scheme + "://" );
    }

    static public bool AppStartedWithParams() {
        return GetEnvArgumentValue( "-create" ) != "" ||
            GetEnvArgumentValue( "-join" ) != "";
    }

    static public string GetUriArgument() {
        var exe = System.Environment.GetCommandLineArgs();
        if( AppStartedFromUri() ) {
            string arg = exe[1];
            int start = arg.LastIndexOf( "://", StringComparison.Ordinal ) + "://".Length;
            return arg.Substring( start, arg.Length - start );
        }
        return "";
    }

    static public string GetArgumentValue( string argumentName, string[] arguments ) {
        for( int i = 0; i < arguments.Length; i++ ) {
            // Returns the token after the first exact match. A name given last, or not given at
            // all, yields an empty string, so a flag without a value counts as absent.
            if( arguments[i] == argumentName && i < arguments.Length - 1 ) {
                return arguments[i + 1];
            }
        }
        return "";
    }

    static public string GetEnvArgumentValue( string argumentName ) {
        return GetArgumentValue( argumentName, System.Environment.GetCommandLineArgs() );
    }
}
