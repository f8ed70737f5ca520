'use strict';
// The opening plays for five seconds of visible time, then hides itself. data-elapsed holds the
// share played, from 0 to 1; the clock stops while the host reports the window hidden.
const opening = {
  element: document.querySelector('.opening'),
  active: true,
  seconds: 5,
  elapsed: 0,
  finish() {
    clearInterval(this.timer);
    this.element.hidden = true;
    document.body.classList.remove('cinema-open');
  },
  start() {
    let last = performance.now();
    this.timer = setInterval(() => {
      const now = performance.now();
      if (this.active) this.elapsed += (now - last) / 1000;
      last = now;
      const share = Math.min(1, this.elapsed / this.seconds);
      this.element.dataset.elapsed = share.toFixed(3);
      this.element.style.setProperty('--played', share);
      if (share >= 1) this.finish();
    }, 50);
  }
};
opening.start();
