/*
 * Exposes two plaintext loopback listeners and relays every accepted client to the configured host
 * over TLS 1.2, mapping each local port to its TLS counterpart. The constructor starts both
 * listeners and their accept loops at once, so construction either succeeds with both running or
 * disposes itself and throws. Each accepted socket gets a forwarder that registers the local and
 * remote sockets in a shared set under the lock. Dispose shares that set with the forwarders, so
 * closing the tunnel tears down every live relay.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class TorririoGameTunnel : IDisposable {
    internal const string LocalHost="127.0.0.42";
    internal const int LoginPort=2106;
    internal const int GamePort=7777;
    internal const int TlsLoginPort=22106;
    internal const int TlsGamePort=27777;
    private readonly string host;
    private readonly Action<string> onError;
    private readonly TcpListener login=new TcpListener(System.Net.IPAddress.Parse(LocalHost),LoginPort);
    private readonly TcpListener game=new TcpListener(System.Net.IPAddress.Parse(LocalHost),GamePort);
    private readonly object gate=new object();
    private readonly System.Collections.Generic.HashSet<TcpClient> connections=new System.Collections.Generic.HashSet<TcpClient>();
    private bool closed;

    internal TorririoGameTunnel(string host,Action<string> onError) {
        this.host=host;this.onError=onError;
        try {
            // Exclusive binding makes a second running copy fail here instead of sharing the
            // ports.
            login.ExclusiveAddressUse=true;game.ExclusiveAddressUse=true;
            login.Start(16);game.Start(16);
        } catch(System.Net.Sockets.SocketException error) {
            Dispose();
            throw new InvalidOperationException("Не удалось открыть защищённое соединение. Закройте другой экземпляр лаунчера и повторите.",error);
        }
        Observe(AcceptAsync(login,TlsLoginPort));Observe(AcceptAsync(game,TlsGamePort));
    }
    /// <summary>
    /// True while any relay is registered, including one still connecting or handshaking.
    /// </summary>
    internal bool InUse{get{lock(gate){return connections.Count>0;}}}
    private async Task AcceptAsync(TcpListener listener,int port) {
        while(true) {
            TcpClient local;
            try{local=await listener.AcceptTcpClientAsync().ConfigureAwait(false);}
            catch(ObjectDisposedException){break;}
            catch(System.Net.Sockets.SocketException){if(!IsClosed())onError("Локальный защищённый канал завершился.");break;}
            // The relay is not awaited, so the loop keeps accepting new clients while earlier ones
            // run.
            Observe(ForwardAsync(local,port));
        }
    }
    private async Task ForwardAsync(TcpClient local,int port) {
        using(local) using(var remote=new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork)) {
            bool registered=false;
            // Sockets are added in pairs and the count checked before adding, so at most 12 relays
            // run at once; extra clients are closed unserved.
            lock(gate){if(!closed&&connections.Count<24){connections.Add(local);connections.Add(remote);registered=true;}}
            if(!registered)return;
            bool confidential=false;
            try{
                local.NoDelay=remote.NoDelay=true;
                // Connect and handshake are each capped at 15 seconds by WithTimeout.
                await WithTimeout(remote.ConnectAsync(host,port)).ConfigureAwait(false);
                using(var tls=new System.Net.Security.SslStream(remote.GetStream(),false)) {
                    // The host name is the expected certificate name, no client certificates are
                    // offered, and revocation is checked.
                    await WithTimeout(tls.AuthenticateAsClientAsync(host,null,System.Security.Authentication.SslProtocols.Tls12,true)).ConfigureAwait(false);
                    if(!tls.IsAuthenticated||!tls.IsEncrypted||!tls.IsSigned)throw new System.Security.Authentication.AuthenticationException("TLS transport was not authenticated and encrypted.");
                    // After this point failures are normal disconnects, so the catch stays silent.
                    confidential=true;
                    using(var client=local.GetStream()) {
                        Task fromClient=client.CopyToAsync(tls), fromServer=tls.CopyToAsync(client);
                        await Task.WhenAny(fromClient,fromServer).ConfigureAwait(false);
                        // Closing both sockets ends the copy that is still blocked, so WhenAll
                        // below cannot hang.
                        local.Close();remote.Close();
                        try{await Task.WhenAll(fromClient,fromServer).ConfigureAwait(false);}catch(System.IO.IOException){}catch(ObjectDisposedException){}
                    }
                }
            }catch(Exception){if(!confidential&&!IsClosed())onError("Не удалось установить TLS-соединение с Torririo.");}
            finally{lock(gate){connections.Remove(local);connections.Remove(remote);}}
        }
    }
    private static async Task WithTimeout(Task activity) {
        Task completed=await Task.WhenAny(activity,Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(false);
        // The abandoned task keeps running; Observe stops its later fault from going unobserved.
        if(!ReferenceEquals(completed,activity)){Observe(activity);throw new TimeoutException();}
        await activity.ConfigureAwait(false);
    }
    /// <summary>
    /// Reading Exception marks a fault as observed; successful or cancelled tasks are skipped.
    /// </summary>
    private static void Observe(Task activity){activity.ContinueWith(faulted=>GC.KeepAlive(faulted.Exception),TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously);}
    private bool IsClosed(){lock(gate)return closed;}
    public void Dispose() {
        lock(gate) {
            // The closed flag makes repeat calls do nothing, and accept loops and forwarders read
            // it to suppress error reports during shutdown.
            if(closed)return;closed=true;login.Stop();game.Stop();
            foreach(var connection in connections)connection.Close();
            connections.Clear();
        }
    }
}
