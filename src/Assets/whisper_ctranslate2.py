# /// script
# requires-python = ">=3.10"
# dependencies = [
#     "faster-whisper",
#     "nvidia-cublas-cu12",
#     "nvidia-cudnn-cu12",
# ]
# ///
"""Ramble's transcription process, run by WhisperEngine through uv.

stderr carries exactly one line, "READY", once the model is loaded (or the load error instead).
Then, until stdin closes: a little-endian uint32 sample count and that many float32 samples
(16 kHz mono) in; a uint32 byte length and the UTF-8 text out on stdout.
"""
import argparse
import importlib.util
import os
import struct
import sys
import traceback


def add_cuda_dll_dirs():
    """On Windows, makes the DLLs of the nvidia-* wheels findable by CTranslate2."""
    if os.name != "nt":
        return
    for package in ("nvidia.cublas", "nvidia.cudnn"):
        try:
            spec = importlib.util.find_spec(package)
        except ModuleNotFoundError:
            continue
        if spec is None:
            continue
        for root in spec.submodule_search_locations or []:
            bin_dir = os.path.join(root, "bin")
            if os.path.isdir(bin_dir):
                os.add_dll_directory(bin_dir)
                os.environ["PATH"] = bin_dir + os.pathsep + os.environ.get("PATH", "")


def read_exactly(stream, count):
    """Returns count bytes, or None when stdin closes first."""
    data = b""
    while len(data) < count:
        chunk = stream.read(count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def main():
    parser = argparse.ArgumentParser(description="Ramble's Whisper transcription process")
    parser.add_argument("--model", required=True, metavar="DIR", help="CTranslate2 model folder")
    args = parser.parse_args()

    # WhisperEngine stops reading stderr at READY and never drains the pipe afterwards, so
    # everything the libraries print goes to the null device and READY goes through a copy.
    status = os.fdopen(os.dup(2), "w")
    os.dup2(os.open(os.devnull, os.O_WRONLY), 2)
    sys.stderr = open(os.devnull, "w")

    try:
        add_cuda_dll_dirs()
        import numpy as np
        from faster_whisper import WhisperModel
        model = WhisperModel(args.model, device="auto", compute_type="default")
    except Exception:
        status.write("Model load failed: " + traceback.format_exc().replace("\n", " | ") + "\n")
        status.flush()
        return 1

    status.write("READY\n")
    status.flush()

    stdin, stdout = sys.stdin.buffer, sys.stdout.buffer
    while True:
        header = read_exactly(stdin, 4)
        if header is None:
            return 0
        (count,) = struct.unpack("<I", header)
        data = read_exactly(stdin, count * 4)
        if data is None:
            return 0
        audio = np.frombuffer(data, dtype="<f4")
        text = ""
        if audio.size and np.any(audio):
            segments, _ = model.transcribe(audio, beam_size=5)
            text = "".join(segment.text for segment in segments).strip()
        encoded = text.encode("utf-8")
        stdout.write(struct.pack("<I", len(encoded)) + encoded)
        stdout.flush()


if __name__ == "__main__":
    sys.exit(main())
