// The web UI's calls to the gateway: the voice list from AVATOR2 and speech as WAV from SAVE2.
var SeikaSan = {
  unlocked: false,

  // Browsers allow sound only after a user's action has played something: silent.wav does that.
  unlock: function () {
    if (SeikaSan.unlocked) { return Promise.resolve(); }
    SeikaSan.unlocked = true;
    return new Audio("/webui/silent.wav").play();
  },

  avators: function () {
    return fetch("/AVATOR2").then(function (response) { return response.json(); });
  },

  // Resolves with the WAV's length in ms once it plays.
  speak: function (cid, text) {
    return SeikaSan.unlock().then(function () {
      return fetch("/SAVE2/" + cid, {
        method: "POST",
        headers: { "Content-Type": "application/json" },
        body: JSON.stringify({ talktext: text })
      });
    }).then(function (response) {
      if (!response.ok) { throw new Error("SAVE2 answered " + response.status); }
      var wavtime = response.headers.get("X-Seikaservercompact-Wavtime");
      return response.blob().then(function (wav) {
        new Audio(URL.createObjectURL(wav)).play();
        return wavtime;
      });
    });
  }
};
