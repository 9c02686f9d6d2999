/*
 * Wraps Socket's SocketAsyncEventArgs calls in Rx observables: AsConnected emits the socket once a
 * connect completes, and AsBufferReader emits received data until the peer closes or a receive
 * fails. When an Async call returns false, the operation finished synchronously and no Completed
 * event is raised, so both handle that result on the calling thread. Their disposal actions do
 * nothing, so unsubscribing neither cancels a pending connect nor stops receiving; disposing the
 * socket is what ends them.
 */
namespace ZensaVan.Utils
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reactive.Linq;

    public static class SocketExtensions
    {
        /// <summary>
        /// Starts the connect on each subscription. It emits one socket and completes, or fails
        /// with a SocketException carrying the SocketError code.
        /// </summary>
        public static IObservable<Socket> AsConnected(this Socket socket, EndPoint endpoint)
        {
            return Observable.Create<Socket>(observable =>
            {
                var asyncArgs = new SocketAsyncEventArgs();
                asyncArgs.Completed += ((e, args) =>
                {
                    if (asyncArgs.SocketError != SocketError.Success)
                    {
                        observable.OnError(new SocketException((int)asyncArgs.SocketError));
                        return;
                    }

                    // The asynchronous path emits args.ConnectSocket, while the synchronous path
                    // below emits the socket it was called on.
                    observable.OnNext(args.ConnectSocket);
                    observable.OnCompleted();
                });
                asyncArgs.RemoteEndPoint = endpoint;
                asyncArgs.UserToken = socket;

                if (!socket.ConnectAsync(asyncArgs))
                {
                    if (asyncArgs.SocketError != SocketError.Success)
                    {
                        observable.OnError(new SocketException((int)asyncArgs.SocketError));
                    }
                    else
                    {
                        observable.OnNext(socket);
                        observable.OnCompleted();
                    }
                }

                return () => { return; };
            });
        }

        /// <summary>
        /// Emits each receive as a new array of exactly BytesTransferred bytes, so the arrays it
        /// emits are never reused. The stream completes when the peer closes the connection and
        /// ends with an error when a receive fails.
        /// </summary>
        public static IObservable<byte[]> AsBufferReader(this Socket socket, int bufferSize)
        {
            return Observable.Create<byte[]>(observable =>
            {
                var asyncArgs = new SocketAsyncEventArgs();

                Action read = null;

                // Shared by the synchronous loop and the Completed handler; async tells it whether
                // it must call read again itself.
                Action<bool, SocketAsyncEventArgs> process = (async, args) =>
                {
                    if (args.SocketError != SocketError.Success)
                    {
                        observable.OnError(new SocketException((int)args.SocketError));
                        return;
                    }
                    if (args.BytesTransferred > 0)
                    {
                        byte[] data = new byte[args.BytesTransferred];
                        Buffer.BlockCopy(args.Buffer, 0, data, 0, args.BytesTransferred);


                        observable.OnNext(data);
                    }
                    else
                    {
                        // A receive of zero bytes means the peer has closed the connection.
                        observable.OnCompleted();
                        return;
                    }

                    if (async)
                    {
                        read();
                    }
                };
                read = () =>
                {
                    try
                    {
                        bool async = false;

                        // Receives that complete synchronously are handled in this loop rather
                        // than by recursion, until one fails or the peer closes. Only an
                        // asynchronous completion calls read again, from the Completed handler.
                        do
                        {
                            // A new buffer is used for each receive and then copied again at exact
                            // size in process. Example: with bufferSize 512, a 300-byte receive
                            // gives a 300-byte array.
                            asyncArgs.SetBuffer(new byte[bufferSize], 0, bufferSize);

                            async = socket.ReceiveAsync(asyncArgs);

                            if (!async)
                            {
                                process(false, asyncArgs);
                            }
                        } while (!async && asyncArgs.SocketError == SocketError.Success && asyncArgs.BytesTransferred > 0);
                    }
                    catch (Exception e)
                    {
                        // An ObjectDisposedException, as when the socket is disposed, ends the
                        // stream with neither OnError nor OnCompleted. Any other exception becomes
                        // a plain IOException without the original.
                        if (!(e is ObjectDisposedException))
                        {
                            observable.OnError(new IOException("Failed to read"));
                        }
                    }

                };

                // Registered before the first read, so an asynchronous completion always finds the
                // handler.
                asyncArgs.Completed += ((sender, args) =>
                {
                    process(true, args);
                });
                read();

                return () => { return; };
            }
            );
        }
    }
}
