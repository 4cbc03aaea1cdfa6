/*
 * Injects a page script into a WebView2 control that cancels drag-and-drop, the context menu and a
 * fixed set of keyboard shortcuts in the documents it loads. The one async method builds the
 * script as a string and registers it with the control, so it needs a CoreWebView2 instance that
 * already exists. All blocking happens inside the page, through preventDefault in window and
 * document listeners, not through host-side settings.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using NLog;
using MS = System.Security.Cryptography;

namespace BeltaDex.Helpers
{
	public static class WebView2Helpers
	{
		public static async Task DisableInteractionsAsync(CoreWebView2 coreWebView2)
		{
			// A null control is a silent no-op: nothing is registered and no error is raised, so
			// the caller gets no sign that interactions stay enabled.
			if (coreWebView2 == null) return;

			var script = @"
                // ================================
                // Disable Drag & Drop
                // ================================
                window.addEventListener('dragover', function(e) { 
                    e.preventDefault(); 
                }, false);

                window.addEventListener('drop', function(e) { 
                    e.preventDefault();
                    console.log(e.dataTransfer);
                    console.log(e.dataTransfer.files[0]);
                }, false);


                // ================================
                // Disable Context Menu
                // ================================
                window.addEventListener('contextmenu', function(e) { 
                    e.preventDefault(); 
                }, false);


                // ================================
                // Disable Keyboard Shortcuts
                // ================================
                document.addEventListener('keydown', function(e) {
                    // Block Ctrl+S
                    if (e.ctrlKey && e.key.toLowerCase() === 's') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+U
                    if (e.ctrlKey && e.key.toLowerCase() === 'u') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+Shift+I (DevTools)
                    if (e.ctrlKey && e.shiftKey && e.key.toLowerCase() === 'i') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl + '+' or '-' or '='
                    if (e.ctrlKey && (e.key === '+' || e.key === '-' || e.key === '=')) {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+0 (reset zoom)
                    if (e.ctrlKey && e.key === '0') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block F5
                    if (e.key === 'F5') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block F7
                    if (e.key === 'F7') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+J
                    if (e.ctrlKey && e.key.toLowerCase() === 'j') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+P
                    if (e.ctrlKey && e.key.toLowerCase() === 'p') {
                        e.preventDefault();
                        e.stopPropagation();
                    }

                    // Block Ctrl+R
                    if (e.ctrlKey && e.key.toLowerCase() === 'r') {
                        e.preventDefault();
                        e.stopPropagation();
                    }
                });
            ";

			// The script runs on each document created after this call, not on one already loaded,
			// so calling it before the first navigation covers every page; the returned script id
			// is not kept.
			await coreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
		}
	}
}
