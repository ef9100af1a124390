/*
 * Serves requests for files under a server's public directory. HandleRequest decodes the URL,
 * drops a configured prefix, maps the rest onto PublicDir and refuses anything that resolves
 * outside it. A directory falls back to main.vfp, then to index.html. Files ending in .vfp are
 * rendered by the template engine. Other files are served from StaticFileCache, or read from disk
 * and cached when their extension is on a fixed list; either way they are compressed before
 * writing. A missing file gets 404.html from the public directory when that exists, otherwise a
 * JSON error. Other failures become a JSON 500.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Net;


namespace FoxServer
{
    /// <summary>
    /// Handles web (static) and api requests
    /// </summary>
    public class WebRequestHandler
    {

        private VFPTemplateEngine _templateEngine;
        
        public WebRequestHandler( string vfpTemplate, PatreonTier tier)
        {
            // The engine is obtained through GetInstance with the template and tier.
            // HandleVFPTemplate reinitialises its globals on every request.
            _templateEngine = VFPTemplateEngine.GetInstance(vfpTemplate, tier);
        }

        public async Task HandleRequest(HttpListenerContext context, string url, Server server)
        {
            try
            {
                // Decode the URL to handle special characters in directory but not in parameters
                string decodedUrl = Uri.UnescapeDataString(url);
                


                // Remove leading slash and handle directory requests
                decodedUrl = decodedUrl.TrimStart('/');
                
                // Remove prefix if configured
                if (!string.IsNullOrEmpty(server.Prefix))
                {
                    // Normalize server prefix for comparison
                    string prefixTrimmed = server.Prefix.Trim('/');
                    
                    // A prefix made only of slashes trims to an empty string, and then nothing is
                    // removed.
                    if (!string.IsNullOrEmpty(prefixTrimmed))
                    {
                        // If URL starts with the prefix, remove it
                        if (decodedUrl.StartsWith(prefixTrimmed, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, with Prefix "/app/" and URL "/app/css/site.css",
                            // prefixTrimmed is "app" and decodedUrl becomes "css/site.css".
                            decodedUrl = decodedUrl.Substring(prefixTrimmed.Length).TrimStart('/');
                            Logger.LogInfo($"URL después de quitar prefijo '{prefixTrimmed}': {decodedUrl}");
                        }
                    }
                }
                
                // Construir la ruta completa del archivo solicitado
                string filePath = Path.Combine(server.PublicDir, decodedUrl);

                // La ruta resultante debe quedar dentro del directorio público
                if (!IsInsideDirectory(server.PublicDir, filePath))
                {
                    // Path.Combine drops PublicDir when decodedUrl is rooted, and ".." segments
                    // can climb above it. The combined path is therefore resolved, and anything
                    // outside the public directory gets the same 404 as a missing file.
                    await Handle404(context, server);
                    return;
                }
                
                // Si estamos accediendo a un directorio o la raíz
                if (string.IsNullOrEmpty(decodedUrl) || decodedUrl == "/" || Directory.Exists(filePath))
                {
                    // Preferir main.vfp si existe en el directorio
                    string mainVfpPath = Path.Combine(filePath, "main.vfp");
                    // main.vfp is chosen over index.html when both files exist in the directory.
                    if (File.Exists(mainVfpPath))
                    {
                        filePath = mainVfpPath;
                    }
                    else
                    {
                        // De lo contrario, intentar index.html
                        string indexPath = Path.Combine(filePath, "index.html");
                        if (File.Exists(indexPath))
                        {
                            filePath = indexPath;
                        }
                    }
                    
                    // Si no existe ni main.vfp ni index.html, será manejado como 404 más abajo
                }
                
                // Verificar si el archivo existe
                if (!File.Exists(filePath))
                {
                    await Handle404(context, server);
                    return;
                }

                // Lowercased so that ".VFP" or ".Png" still match the template branch and the
                // cache list.
                string extension = Path.GetExtension(filePath).ToLower();

                if (extension == ".vfp")
                {
                    await HandleVFPTemplate(context, filePath, server);
                }
                else
                {
                    try
                    {
                        // Try to get the file from cache first
                        var cachedFile = StaticFileCache.GetFile(filePath);
                        
                        // A cached entry carries its own content type, so a hit needs no lookup by
                        // extension.
                        if (cachedFile != null)
                        {
                            // Cache hit - serve from memory
                            Logger.LogInfo($"Serving cached static file: {Path.GetFileName(filePath)}");
                            
                            context.Response.ContentType = cachedFile.ContentType;
                            byte[] compressedContent = await FoxServerHelper.CompressResponse(context, cachedFile.Content);
                            // The length is taken from the bytes CompressResponse returns, so it
                            // matches what is written whether or not those bytes were compressed.
                            context.Response.ContentLength64 = compressedContent.Length;
                            await context.Response.OutputStream.WriteAsync(compressedContent, 0, compressedContent.Length);
                            await context.Response.OutputStream.FlushAsync();
                            
                            return;
                        }
                        
                        // Cache miss - load from disk
                        string contentType = FoxServerHelper.GetContentType(filePath);
                        // The whole file is read into memory, both to serve it and to cache it.
                        byte[] fileBytes = File.ReadAllBytes(filePath);
                        
                        // Store in cache for future requests (if it's a cacheable file type)
                        if (ShouldCacheFileType(extension))
                        {
                            // Files whose extensions are not on the list are read from disk on
                            // every request.
                            StaticFileCache.StoreFile(filePath, fileBytes, contentType);
                        }
                        
                        context.Response.ContentType = contentType;
                        byte[] compressedContentStatic = await FoxServerHelper.CompressResponse(context, fileBytes);
                        context.Response.ContentLength64 = compressedContentStatic.Length;
                        await context.Response.OutputStream.WriteAsync(compressedContentStatic, 0, compressedContentStatic.Length);
                        await context.Response.OutputStream.FlushAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error serving file {filePath}: {ex.Message}");
                        // Rethrown so the outer catch logs it against the server and answers with
                        // a 500.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogServerError(ex, server);
                context.Response.StatusCode = 500;
                Logger.LogError($"Error processing web request: {ex.Message}");
                await FoxServerHelper.ResponseJson(context.Response, "error", null, $"Error processing web request");
            }
        }

        /// <summary>
        /// Determines if a path resolves to the base directory or a location below it
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            try
            {
                string separator = Path.DirectorySeparatorChar.ToString();
                // An empty baseDir stands for the current directory.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                if (!fullBase.EndsWith(separator))
                {
                    // The trailing separator stops sibling names from matching: with base
                    // D:\web\public turned into D:\web\public\, the path D:\web\public2\x is
                    // rejected while D:\web\public\x passes.
                    fullBase += separator;
                }
                string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                // The second test accepts the base directory itself, whose full path has no
                // trailing separator. Both tests ignore case.
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullPath + separator, fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath rejects, for example one with invalid characters, is
                // treated as outside.
                return false;
            }
        }

        /// <summary>
        /// Determines if a file type should be cached based on its extension
        /// </summary>
        private bool ShouldCacheFileType(string extension)
        {
            // Cache common static file types
            string[] cacheableExtensions = {
                ".css", ".js", ".html", ".htm", ".json", ".xml",
                ".png", ".jpg", ".jpeg", ".gif", ".ico", ".svg",
                ".woff", ".woff2", ".ttf", ".eot"
            };
            
            // extension must be lowercase with a leading dot, as HandleRequest passes it. The list
            // covers text, image and font types.
            return cacheableExtensions.Contains(extension);
        }

        private async Task HandleVFPTemplate(HttpListenerContext context, string filePath, Server server)
        {
            try
            {
                // Procesar la plantilla VFP
                await _templateEngine.InitializeGlobals(context, server);
                // InitializeGlobals is awaited first, so the template is processed with this
                // request's context and server.
                string output = _templateEngine.ProcessTemplate(filePath);
                
                context.Response.ContentType = "text/html; charset=UTF-8";
                // The output is encoded as UTF-8, matching the charset declared in the content
                // type.
                byte[] buffer = Encoding.UTF8.GetBytes(output);
                byte[] compressedContent = await FoxServerHelper.CompressResponse(context, buffer);
                
                context.Response.ContentLength64 = compressedContent.Length;
                await context.Response.OutputStream.WriteAsync(compressedContent, 0, compressedContent.Length);
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogServerError(ex, server);
                context.Response.StatusCode = 500;
                // A template failure is answered here with its own message, so it never reaches
                // HandleRequest's catch.
                await FoxServerHelper.ResponseJson(context.Response, "error", null, "Error processing VFP template");
            }
        }

        private async Task Handle404(HttpListenerContext context, Server server)
        {
            // 404.html is looked for directly in PublicDir, not in the directory of the requested
            // file.
            string notFoundPath = Path.Combine(server.PublicDir, "404.html");
            if (File.Exists(notFoundPath))
            {
                context.Response.StatusCode = 404;
                // The status is set before the page is dispatched, so it goes out as 404 rather
                // than 200. The server's Lang is lowercased before it is passed on.
                await FoxServerHelper.DispatchStaticFile(context, notFoundPath, server.PublicDir, server.Lang.ToLower());
            }
            else
            {
                context.Response.StatusCode = 404;
                // A JSON error is the fallback when the public directory has no 404.html.
                await FoxServerHelper.ResponseJson(context.Response, "error", null, "File not found");
            }
        }
    }
}
