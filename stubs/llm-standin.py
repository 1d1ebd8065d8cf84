#!/usr/bin/env python3
"""Stand-in for the AI providers' OpenAI-compatible chat API and for Ollama's server; no model behind it.
POST .../chat/completions streams the last user message back word by word as server-sent events;
GET / answers "Ollama is running". Usage: llm-standin.py HOST:PORT. Ends after a minute without requests."""
import json, os, re, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

last = time.time()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def start(self, kind):
        global last
        last = time.time()
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.end_headers()

    def do_GET(self):
        self.start('text/plain')
        self.wfile.write(b'Ollama is running')

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        text = next(m['content'] for m in reversed(body['messages']) if m['role'] == 'user')
        if isinstance(text, list):
            text = ''.join(part.get('text', '') for part in text)
        self.start('text/event-stream')
        for word in re.findall(r"\s*\S+\s*", text) + [None]:
            choice = {'index': 0, 'delta': {'content': word} if word else {}, 'finish_reason': None if word else 'stop'}
            chunk = {'id': 'standin', 'object': 'chat.completion.chunk', 'created': int(last), 'model': body['model'],
                     'choices': [choice]}
            self.wfile.write(f'data: {json.dumps(chunk)}\n\n'.encode())
            self.wfile.flush()
        self.wfile.write(b'data: [DONE]\n\n')


def stop_when_idle():
    while time.time() - last < 60:
        time.sleep(1)
    os._exit(0)


host, port = sys.argv[1].rsplit(':', 1)
threading.Thread(target=stop_when_idle, daemon=True).start()
ThreadingHTTPServer((host, int(port)), Handler).serve_forever()
