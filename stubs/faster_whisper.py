"""Stand-in for faster-whisper (CTranslate2 Whisper), which no registry reachable here serves.

It holds only what src/Assets/whisper_ctranslate2.py calls: WhisperModel(...) and its
transcribe(audio, ...). The audio is handed on to pocketsphinx with Debian's US-English model
(python3-pocketsphinx, pocketsphinx-en-us), so the text is computed from the audio.
"""
import os
from collections import namedtuple

import numpy as np
from pocketsphinx import Decoder

MODEL_DIR = "/usr/share/pocketsphinx/model/en-us"
SAMPLE_RATE = 16000

Segment = namedtuple("Segment", "start end text")
TranscriptionInfo = namedtuple("TranscriptionInfo", "language duration")


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", **kwargs):
        if not os.path.isdir(model_size_or_path):
            raise RuntimeError(f"Unable to open model directory: {model_size_or_path}")
        config = Decoder.default_config()
        config.set_string("-hmm", os.path.join(MODEL_DIR, "en-us"))
        config.set_string("-lm", os.path.join(MODEL_DIR, "en-us.lm.bin"))
        config.set_string("-dict", os.path.join(MODEL_DIR, "cmudict-en-us.dict"))
        config.set_string("-logfn", os.devnull)
        self._decoder = Decoder(config)

    def transcribe(self, audio, **kwargs):
        """Returns (segments, info) like faster-whisper; audio is float32 mono at 16 kHz."""
        pcm = (np.clip(audio, -1.0, 1.0) * 32767).astype("<i2").tobytes()
        self._decoder.start_utt()
        self._decoder.process_raw(pcm, False, True)
        self._decoder.end_utt()
        hyp = self._decoder.hyp()
        text = hyp.hypstr if hyp is not None else ""
        duration = len(audio) / SAMPLE_RATE
        segments = [Segment(0.0, duration, " " + text)] if text else []
        return iter(segments), TranscriptionInfo("en", duration)
