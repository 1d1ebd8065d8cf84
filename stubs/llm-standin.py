#!/usr/bin/env python3
"""Stand-in for the AI providers' OpenAI-compatible chat API and Ollama's server: streams the last user message
back word by word; GET / answers like Ollama. Usage: llm-standin.py HOST:PORT. Ends after a minute idle."""
import json, os, re, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

last = time.time()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, kind, parts):
        global last
        last = time.time()
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.end_headers()
        for part in parts:
            self.wfile.write(part)
            self.wfile.flush()

    def do_GET(self):
        self.answer('text/plain', [b'Ollama is running'])

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        text = next(m['content'] for m in reversed(body['messages']) if m['role'] == 'user')
        deltas = [({'content': w}, None) for w in re.findall(r'\s*\S+\s*', text)] + [({}, 'stop')]
        self.answer('text/event-stream', [f'data: {json.dumps(c)}\n\n'.encode() for c in (
            {'model': body['model'], 'choices': [{'index': 0, 'delta': d, 'finish_reason': f}]} for d, f in deltas)] + [b'data: [DONE]\n\n'])


def stop_when_idle():
    while time.time() - last < 60:
        time.sleep(1)
    os._exit(0)


host, port = sys.argv[1].rsplit(':', 1)
threading.Thread(target=stop_when_idle, daemon=True).start()
ThreadingHTTPServer((host, int(port)), Handler).serve_forever()
